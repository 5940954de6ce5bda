/*
 * Holds one file extension's description, content type, icon and open command as public string
 * fields.
 */
namespace Docker.Backend.VersionPacks
{
    public class FileTypeAssociation
    {
        public string Extension;
        public string FormatDescription;
        public string ContentType;
        public string DefaultIcon;
        public string OpenCommand;
    }
}
