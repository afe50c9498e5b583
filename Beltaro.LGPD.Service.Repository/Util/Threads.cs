/*
 * Names the two directions of work, Download and Upload.
 */
namespace Beltaro.LGPD.Service.Repository.Util
{
    public enum Threads
    {
        Download,
        Upload
    }
}
