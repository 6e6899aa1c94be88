/*
 * Upload settings: a block size of 262,144 bytes, and the block service URL, re-read from the
 * environment on each access.
 */
namespace UploadTask
{
    public class Configuration
    {
        public static int CloudUploadBlockSize = 1024 * 256;
        public static string RESTService_BlockService { get { return System.Environment.GetEnvironmentVariable("RESTService_BlockService") ?? "http://uploadblocks.example/UploadBlocks.svc/"; } }
    }

}
