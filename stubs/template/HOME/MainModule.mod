MODULE MainModule
    PROC main()
        TPWrite "Hello from the virtual controller";
    ENDPROC
ENDMODULE
