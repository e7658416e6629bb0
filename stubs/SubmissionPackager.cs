// A stand-in for the host's framework: the submission-package plug-in contract and the default
// package that the plug-ins derive from, which writes efiles, manifests and attachments into one
// zip submission package.
namespace Sfs.Taxes.ElectronicFiling.SubmissionPackager.Attributes
{
    using System;

    /// <summary>
    /// The key by which a host finds a submission-package plug-in.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SubmissionPackagePluginAttribute : Attribute
    {
        public SubmissionPackagePluginAttribute(string key)
        {
            Key = key;
        }

        public string Key { get; private set; }
    }
}

namespace Sfs.Taxes.ElectronicFiling.SubmissionPackager
{
    using System.IO;
    using System.Text;
    using System.Xml;
    using System.Xml.Xsl;
    using Sfs.Taxes.ElectronicFiling.ZipArchiver;
    using Sfs.Utilities.Xml;

    public enum SubmissionPackagePaths
    {
        OtDocument,
        IrsOtDocument,
        SubmissionConfirmation,
        EFILE,
        IRS_EFILE,
        MEF
    }

    public interface ISubmissionPackage
    {
        string SubmissionPackageTypeKey { get; }

        string SubmissionID { get; }

        XmlDocument SubmissionManifest { get; }

        XslCompiledTransform SubmissionManifestTransform { get; }

        IEfile Efile { get; }

        IEfile IrsEfile { get; }

        IBinaryAttachmentCollection Attachments { get; }

        IBinaryAttachmentCollection IrsAttachments { get; }

        void AddEfile(SubmissionPackagePaths path, string efileFileNamePath, string submissionId);

        void AddEfile(SubmissionPackagePaths path, IEfile efile);

        void AddEfile(SubmissionPackagePaths path, string submissionId, byte[] efile);

        void AddEfile(SubmissionPackagePaths path, string submissionId, byte[] efile, string styleSheetUri);

        void AddEfile(SubmissionPackagePaths path, string submissionId, byte[] efile, XslCompiledTransform transform);

        void AddEfile(SubmissionPackagePaths path, ITwEfile efile);

        void AddEfile(SubmissionPackagePaths path, ITwEfile efile, string styleSheetUri);

        void AddEfile(SubmissionPackagePaths path, ITwEfile efile, XslCompiledTransform transform);

        void AddManifest(byte[] manifest);

        void AddManifest(byte[] manifest, string styleSheetUri);

        void AddManifest(byte[] manifest, XslCompiledTransform transform);

        void AddManifest(ITwEfile efile);

        void AddManifest(ITwEfile efile, string styleSheetUri);

        void AddManifest(ITwEfile efile, XslCompiledTransform transform);

        void AddAttachment(string attachmentFileName);

        void AddAttachment(string attachmentFileName, byte[] attachmentZip);

        void AddAttachment(IBinaryAttachment attachment);

        void AddFederalAttachment(string attachmentFileName);

        void AddFederalAttachment(string attachmentFileName, byte[] attachmentZip);

        void AddFederalAttachment(IBinaryAttachment attachment);

        void Build();

        void Build(string submissionPackageFileName);
    }

    public class DefaultSubmissionPackage
    {
        protected IZipArchiveBuilder zipArchiveBuilder;
        protected string submissionId;
        protected XmlDocument submissionManifest;
        protected XslCompiledTransform submissionManifestTransform;
        protected IEfile efile;
        protected IEfile irsEfile;
        protected IBinaryAttachmentCollection attachments = new BinaryAttachmentCollection();
        protected IBinaryAttachmentCollection irsAttachments = new BinaryAttachmentCollection();

        public DefaultSubmissionPackage()
            : this(new ZipArchiveBuilder())
        {
        }

        public DefaultSubmissionPackage(IZipArchiveBuilder zipArchiveBuilder)
        {
            this.zipArchiveBuilder = zipArchiveBuilder;
        }

        public void AddEfile(SubmissionPackagePaths path, string efileFileNamePath, string submissionId)
        {
            AddEfile(path, submissionId, File.ReadAllBytes(efileFileNamePath));
        }

        public void AddEfile(SubmissionPackagePaths path, IEfile efile)
        {
            WriteEfile(path, efile, null);
        }

        public void AddEfile(SubmissionPackagePaths path, string submissionId, byte[] efile)
        {
            WriteEfile(path, new TwEfile(submissionId, null, efile), null);
        }

        public void AddEfile(SubmissionPackagePaths path, string submissionId, byte[] efile, string styleSheetUri)
        {
            WriteEfile(path, new TwEfile(submissionId, null, efile), Compile(styleSheetUri));
        }

        public void AddEfile(SubmissionPackagePaths path, string submissionId, byte[] efile, XslCompiledTransform transform)
        {
            WriteEfile(path, new TwEfile(submissionId, null, efile), transform);
        }

        public void AddEfile(SubmissionPackagePaths path, ITwEfile efile, XslCompiledTransform transform)
        {
            WriteEfile(path, efile, transform);
        }

        public void AddManifest(SubmissionPackagePaths path, byte[] manifest)
        {
            AddManifest(path, manifest, (XslCompiledTransform)null);
        }

        public void AddManifest(SubmissionPackagePaths path, byte[] manifest, string styleSheetUri)
        {
            AddManifest(path, manifest, Compile(styleSheetUri));
        }

        public void AddManifest(SubmissionPackagePaths path, byte[] manifest, XslCompiledTransform transform)
        {
            submissionManifest = Load(manifest);
            submissionManifestTransform = transform;
            WriteXml(path + "/manifest.xml", submissionManifest, transform);
        }

        public void AddManifest(SubmissionPackagePaths path, ITwEfile efile)
        {
            AddManifest(path, efile.Data);
        }

        public void AddManifest(SubmissionPackagePaths path, ITwEfile efile, string styleSheetUri)
        {
            AddManifest(path, efile.Data, styleSheetUri);
        }

        public void AddManifest(SubmissionPackagePaths path, ITwEfile efile, XslCompiledTransform transform)
        {
            AddManifest(path, efile.Data, transform);
        }

        public void AddAttachment(string attachmentFileName)
        {
            AddAttachment(Path.GetFileName(attachmentFileName), File.ReadAllBytes(attachmentFileName));
        }

        public void AddAttachment(string attachmentFileName, byte[] attachmentZip)
        {
            AddAttachment(new BinaryAttachment(attachmentFileName, attachmentZip));
        }

        public void AddAttachment(IBinaryAttachment attachment)
        {
            Attach(attachments, "attachment/", attachment);
        }

        public void AddFederalAttachment(string attachmentFileName)
        {
            AddFederalAttachment(Path.GetFileName(attachmentFileName), File.ReadAllBytes(attachmentFileName));
        }

        public void AddFederalAttachment(string attachmentFileName, byte[] attachmentZip)
        {
            AddFederalAttachment(new BinaryAttachment(attachmentFileName, attachmentZip));
        }

        public void AddFederalAttachment(IBinaryAttachment attachment)
        {
            Attach(irsAttachments, "irs/attachment/", attachment);
        }

        public void Build()
        {
            Build((string.IsNullOrEmpty(submissionId) ? "submission" : submissionId) + ".zip");
        }

        public void Build(string submissionPackageFileName)
        {
            zipArchiveBuilder.Save(submissionPackageFileName);
        }

        /// <summary>
        /// A state path records the efile and its submission id; an IRS path records the IRS
        /// efile; other paths record nothing.
        /// </summary>
        protected void SetEfile(SubmissionPackagePaths path, IEfile efile)
        {
            switch (path)
            {
                case SubmissionPackagePaths.OtDocument:
                case SubmissionPackagePaths.EFILE:
                    this.efile = efile;
                    submissionId = efile.SubmissionId;
                    break;
                case SubmissionPackagePaths.IrsOtDocument:
                case SubmissionPackagePaths.IRS_EFILE:
                    irsEfile = efile;
                    break;
            }
        }

        private void WriteEfile(SubmissionPackagePaths path, IEfile efile, XslCompiledTransform transform)
        {
            SetEfile(path, efile);
            string folder = path.ToString();
            if (path == SubmissionPackagePaths.IrsOtDocument)
            {
                folder = "irs/" + SubmissionPackagePaths.OtDocument;
            }
            else if (path == SubmissionPackagePaths.IRS_EFILE)
            {
                folder = "irs/" + SubmissionPackagePaths.EFILE;
            }

            string name = string.IsNullOrEmpty(efile.SubmissionId) ? "submission" : efile.SubmissionId;
            WriteXml(folder + "/" + name + ".xml", Load(efile.Data), transform);
        }

        private void WriteXml(string entryName, XmlDocument document, XslCompiledTransform transform)
        {
            if (transform != null)
            {
                XmlTransformer.DoTransformXml(ref document, transform, null);
            }

            using (var stream = new MemoryStream())
            {
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false), 1024, true))
                {
                    document.Save(writer);
                }

                zipArchiveBuilder.Add(entryName, stream);
            }
        }

        private void Attach(IBinaryAttachmentCollection collection, string folder, IBinaryAttachment attachment)
        {
            collection.Add(attachment);
            zipArchiveBuilder.Add(folder + attachment.FileName, new MemoryStream(attachment.Data));
        }

        private static XmlDocument Load(byte[] data)
        {
            var document = new XmlDocument();
            document.Load(new MemoryStream(data));
            return document;
        }

        /// <summary>
        /// A stylesheet path that names no file gives no transform, as in the plug-ins.
        /// </summary>
        private static XslCompiledTransform Compile(string styleSheetUri)
        {
            if (string.IsNullOrEmpty(styleSheetUri) || !File.Exists(styleSheetUri))
            {
                return null;
            }

            var transform = new XslCompiledTransform();
            transform.Load(styleSheetUri);
            return transform;
        }
    }
}
