// A stand-in for the host's framework: the attachment types and the partnership package code
// that the submission-package plug-ins use.
namespace Sfs.Taxes
{
    using System.Collections.Generic;

    public interface IBinaryAttachment
    {
        string FileName { get; }

        byte[] Data { get; }
    }

    public interface IBinaryAttachmentCollection : IEnumerable<IBinaryAttachment>
    {
        void Add(IBinaryAttachment attachment);
    }

    public class BinaryAttachment : IBinaryAttachment
    {
        public BinaryAttachment(string fileName, byte[] data)
        {
            FileName = fileName;
            Data = data;
        }

        public string FileName { get; private set; }

        public byte[] Data { get; private set; }
    }

    public class BinaryAttachmentCollection : List<IBinaryAttachment>, IBinaryAttachmentCollection
    {
    }
}

namespace Sfs.Taxes.Package
{
    public static class Partnership
    {
        public const string ShortName = "P";
    }
}
