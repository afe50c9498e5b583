/*
 * Install and run states that Util.GetStatusService returns as integers.
 */
namespace Beltaro.LGPD.Service.Manager
{
    public enum ServiceStatus
    {
        _ServiceNotInstalled = 0,
        _ServiceStopped = 1,
        _ServiceRunning = 2
    }
}
