/*
 * Says whether a rule path names a folder (0) or an executable (1).
 */
namespace SOLRAZO.Platform.ProcMgmt
{
    public enum PathType
    {
        FOLDER = 0,
        EXECUTABLE
    }
}
