// Starts the stand-in for the Drasarix server: see IntakeServer.cs.
JaldeVio.IntakeSender.Stubs.IntakeServer.Create(args).Run();
