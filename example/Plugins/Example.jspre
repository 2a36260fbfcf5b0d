Module.exampleReady = true;
