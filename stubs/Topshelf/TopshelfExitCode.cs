// Stand-in for Topshelf: the exit codes HostFactory.Run returns.
namespace Topshelf
{
    public enum TopshelfExitCode
    {
        Ok = 0,
        AbnormalExit = 1,
        SudoRequired = 2,
        ServiceAlreadyInstalled = 3,
        ServiceNotInstalled = 4,
        StartServiceFailed = 5,
        StopServiceFailed = 6,
        ServiceAlreadyRunning = 7,
        UnhandledServiceException = 8,
        ServiceControlRequestFailed = 9,
        NotRunningOnWindows = 11,
    }
}
