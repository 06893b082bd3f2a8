// Stand-in for the BRHelper application, which this project doesn't hold, so that the launcher's
// launch job can be tried: it takes the readiness mutex, prints what the launcher gave it, then
// releases the mutex as its ready signal and runs until Enter is pressed.
using var readiness = new Mutex(true, Environment.GetEnvironmentVariable("BRHELPER_LAUNCHER_READINESS_MUTEX"));
Console.WriteLine($"Data directory: {Environment.GetEnvironmentVariable("BRHELPER_DATA_DIRECTORY")}");
Console.WriteLine($"API URL: {Environment.GetEnvironmentVariable("BRHELPER_API_URL")}");
readiness.ReleaseMutex();
Console.WriteLine("BRHelper stand-in is ready; Enter closes it.");
Console.ReadLine();
