/*
 * Status codes for an FBX load: None and Success come first, then the wait and loading steps, then
 * rejected content, missing or oversized input, and UnknownError last.
 */
namespace CSUE.UniFBX
{
    public enum FBXStatus
    {
        None,
        Success,
        
        //IN PROGRESS
        Wait,
        Connecting,
        DownloadingData,
        Loading,
        
        //NOT ALLOWED
        BinaryNotSupported,
        NGonsNotSupported,

        //NOT FOUND
        FBXSDKNotSupported,
        InternetNotAvailable,
        FileNotFound,
        FileEmpty,
        ExceedsMaximumSize,
        
        UnknownError
    }
}
