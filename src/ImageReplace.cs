/*
 * Carries one image swap raised by PropertyTile: new file name and both data URIs.
 */
namespace BrideVex
{
    public class ImageReplace
    {
        public string newName;
        public string oldBase64;
        public string newBase64;
    }
}
