// A stand-in for the host's framework: the efile types and the zip builder that the
// submission-package plug-ins use.
namespace Sfs.Taxes.ElectronicFiling
{
    public interface IEfile
    {
        string SubmissionId { get; }

        /// <summary>
        /// The return's package code, such as "FF" or "P".
        /// </summary>
        string Package { get; }

        /// <summary>
        /// The return's XML.
        /// </summary>
        byte[] Data { get; }
    }

    public interface ITwEfile : IEfile
    {
    }

    public class TwEfile : ITwEfile
    {
        public TwEfile(string submissionId, string package, byte[] data)
        {
            SubmissionId = submissionId;
            Package = package;
            Data = data;
        }

        public string SubmissionId { get; private set; }

        public string Package { get; private set; }

        public byte[] Data { get; private set; }
    }
}

namespace Sfs.Taxes.ElectronicFiling.ZipArchiver
{
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;

    public interface IZipArchiveBuilder
    {
        /// <summary>
        /// Reads the whole stream from its start now; adding a name again replaces that entry.
        /// </summary>
        void Add(string entryName, Stream stream);

        void Save(string zipFileName);
    }

    public class ZipArchiveBuilder : IZipArchiveBuilder
    {
        private readonly Dictionary<string, byte[]> entries = new Dictionary<string, byte[]>();

        public void Add(string entryName, Stream stream)
        {
            using (var data = new MemoryStream())
            {
                stream.Position = 0;
                stream.CopyTo(data);
                entries[entryName] = data.ToArray();
            }
        }

        public void Save(string zipFileName)
        {
            using (var archive = new ZipArchive(File.Create(zipFileName), ZipArchiveMode.Create))
            {
                foreach (var entry in entries)
                {
                    using (var stream = archive.CreateEntry(entry.Key).Open())
                    {
                        stream.Write(entry.Value, 0, entry.Value.Length);
                    }
                }
            }
        }
    }
}
