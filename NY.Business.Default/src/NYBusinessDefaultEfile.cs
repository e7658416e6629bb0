/*
 * Builds a business e-file submission package as a COM-visible plugin. Most members forward to
 * DefaultSubmissionPackage, and the properties expose the base's fields read-only. The ITwEfile
 * path first hands the efile to base.SetEfile, then loads its bytes as XML, optionally applies an
 * XSLT stylesheet, re-encodes the document and adds it to the zip archive builder under a path
 * built from the submission id. Manifests go to fixed package paths, and Build leaves the final
 * packaging to the base.
 */
namespace NY.Business.Default
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Xml;
    using System.Xml.Xsl;
    using Sfs.Taxes.ElectronicFiling;
    using Sfs.Taxes.ElectronicFiling.SubmissionPackager;
    using Sfs.Taxes.ElectronicFiling.SubmissionPackager.Attributes;
    using Sfs.Taxes.ElectronicFiling.ZipArchiver;
    using Sfs.Taxes.Package;
    using Sfs.Utilities.Xml;

    /// <summary>
    /// AutoDual gives COM clients a dual interface for late and early binding, and the plugin
    /// attribute's key is the same string that SubmissionPackageTypeKey returns.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [SubmissionPackagePlugin("NY.Business.Default.Submission.dll")]
    public class NYBusinessDefaultEfile : DefaultSubmissionPackage, ISubmissionPackage
    {
        public NYBusinessDefaultEfile()
        {
        }

        /// <summary>
        /// The builder passed here is the zipArchiveBuilder that the private AddEfile writes each
        /// e-file document into.
        /// </summary>
        public NYBusinessDefaultEfile(IZipArchiveBuilder zipArchiveBuilder)
            : base(zipArchiveBuilder)
        {
        }

        /// <summary>
        /// Must stay identical to the SubmissionPackagePlugin attribute argument on the class.
        /// </summary>
        public string SubmissionPackageTypeKey
        {
            get
            {
                return "NY.Business.Default.Submission.dll";
            }
        }

        public string SubmissionID
        {
            get
            {
                return this.submissionId;
            }
        }

        public XmlDocument SubmissionManifest
        {
            get
            {
                return this.submissionManifest;
            }
        }

        public XslCompiledTransform SubmissionManifestTransform
        {
            get
            {
                return this.submissionManifestTransform;
            }
        }

        public IEfile Efile
        {
            get
            {
                return this.efile;
            }
        }

        public IEfile IrsEfile
        {
            get
            {
                return this.irsEfile;
            }
        }

        public Sfs.Taxes.IBinaryAttachmentCollection Attachments
        {
            get
            {
                return attachments;
            }
        }

        public Sfs.Taxes.IBinaryAttachmentCollection IrsAttachments
        {
            get
            {
                return irsAttachments;
            }
        }

        /// <summary>
        /// The overloads that take no ITwEfile pass straight through to the base class, with no XML
        /// handling here.
        /// </summary>
        public void AddEfile(SubmissionPackagePaths path, string efileFileNamePath, string submissionId)
        {
            base.AddEfile(path, efileFileNamePath, submissionId);
        }

        public void AddEfile(SubmissionPackagePaths path, IEfile efile)
        {
            base.AddEfile(path, efile);
        }

        public void AddEfile(SubmissionPackagePaths path, string submissionId, byte[] efile)
        {
            base.AddEfile(path, submissionId, efile);
        }

        public void AddEfile(SubmissionPackagePaths path, string submissionId, byte[] efile, string styleSheetUri)
        {
            base.AddEfile(path, submissionId, efile, styleSheetUri);
        }

        public void AddEfile(SubmissionPackagePaths path, string submissionId, byte[] efile, XslCompiledTransform transform)
        {
            base.AddEfile(path, submissionId, efile, transform);
        }

        /// <summary>
        /// An empty stylesheet fails the IsNullOrEmpty check later, so this overload never
        /// transforms.
        /// </summary>
        public void AddEfile(SubmissionPackagePaths path, ITwEfile efile)
        {
            AddEfile(path, efile, "");
        }

        public void AddEfile(SubmissionPackagePaths path, ITwEfile efile, string styleSheetUri)
        {
            // The null check runs before SetEfile, so a null efile leaves the package untouched.
            if (efile == null)
            {
                throw new ArgumentNullException("efile");
            }

            base.SetEfile(path, efile);
            // The input stream only feeds XmlDocument.Load, and the zip receives a separate
            // stream, so disposing this one afterwards is harmless.
            using (var s = new MemoryStream(efile.Data))
            {
                AddEfile(path, efile.SubmissionId, styleSheetUri, s);
            }
        }

        public void AddEfile(SubmissionPackagePaths path, ITwEfile efile, XslCompiledTransform transform)
        {
            base.AddEfile(path, efile, transform);
        }

        /// <summary>
        /// Byte-array manifests always go to SubmissionConfirmation.
        /// </summary>
        public void AddManifest(byte[] manifest)
        {
            base.AddManifest(SubmissionPackagePaths.SubmissionConfirmation, manifest);
        }

        public void AddManifest(byte[] manifest, string styleSheetUri)
        {
            base.AddManifest(SubmissionPackagePaths.SubmissionConfirmation, manifest, styleSheetUri);
        }

        public void AddManifest(byte[] manifest, XslCompiledTransform transform)
        {
            base.AddManifest(SubmissionPackagePaths.SubmissionConfirmation, manifest, transform);
        }

        /// <summary>
        /// ITwEfile manifests go to OtDocument instead.
        /// </summary>
        public void AddManifest(ITwEfile efile)
        {
            base.AddManifest(SubmissionPackagePaths.OtDocument, efile);
        }

        public void AddManifest(ITwEfile efile, string styleSheetUri)
        {
            base.AddManifest(SubmissionPackagePaths.OtDocument, efile, styleSheetUri);
        }

        public void AddManifest(ITwEfile efile, XslCompiledTransform transform)
        {
            base.AddManifest(SubmissionPackagePaths.OtDocument, efile, transform);
        }

        /// <summary>
        /// Attachment and federal-attachment overloads forward unchanged to the base, which keeps
        /// the collections behind Attachments and IrsAttachments.
        /// </summary>
        public void AddAttachment(string attachmentFileName)
        {
            base.AddAttachment(attachmentFileName);
        }

        public void AddAttachment(string attachmentFileName, byte[] attachmentZip)
        {
            base.AddAttachment(attachmentFileName, attachmentZip);
        }

        public void AddAttachment(Sfs.Taxes.IBinaryAttachment attachment)
        {
            base.AddAttachment(attachment);
        }

        public void AddFederalAttachment(string attachmentFileName)
        {
            base.AddFederalAttachment(attachmentFileName);
        }

        public void AddFederalAttachment(string attachmentFileName, byte[] attachmentZip)
        {
            base.AddFederalAttachment(attachmentFileName, attachmentZip);
        }

        public void AddFederalAttachment(Sfs.Taxes.IBinaryAttachment attachment)
        {
            base.AddFederalAttachment(attachment);
        }

        /// <summary>
        /// Packaging is done entirely by the base implementation.
        /// </summary>
        public void Build()
        {
            base.Build();
        }

        public void Build(string submissionPackageFileName)
        {
            base.Build(submissionPackageFileName);
        }

        /// <summary>
        /// Only an efile whose package equals Partnership.ShortName gets the stylesheet transform.
        /// </summary>
        private static bool ShouldTransform(string pkgType)
        {
            return Partnership.ShortName.Equals(pkgType);
        }

        private void AddEfile(SubmissionPackagePaths path, string submissionId, string styleSheetUri, Stream stream)
        {
            var efileDoc = new XmlDocument();
            // Rewinds the stream so Load reads from the start even if the stream was read or
            // written before.
            stream.Position = 0;
            efileDoc.Load(stream);

            // The transform needs all three conditions together. A missing stylesheet file skips
            // the transform silently rather than failing, and DoTransformXml may replace efileDoc
            // through the ref argument.
            if (!string.IsNullOrEmpty(styleSheetUri) && File.Exists(styleSheetUri) && ShouldTransform(Efile.Package))
            {
                XmlTransformer.DoTransformXml(ref efileDoc, styleSheetUri, new XsltArgumentList(), new XsltSettings());
            }

            using (var transformStream = new MemoryStream())
            {
                // A package value of "FF" is written with UpperCaseUTF8Encoding. Every other
                // package uses UTF-8 without a byte order mark.
                if (efile.Package == "FF")
                {
                    using (var writer = new StreamWriter(transformStream, new UpperCaseUTF8Encoding()))
                    {
                        efileDoc.Save(writer);
                        // Add runs inside the writer's using block because disposing a
                        // StreamWriter also closes transformStream.
                        zipArchiveBuilder.Add(GetEfileSubmissionPackagePath(path, submissionId), transformStream);
                    }
                }
                else
                {
                    using (var writer = new StreamWriter(transformStream, new UTF8Encoding(false)))
                    {
                        efileDoc.Save(writer);
                        zipArchiveBuilder.Add(GetEfileSubmissionPackagePath(path, submissionId), transformStream);
                    }
                }
            }
        }

        /// <summary>
        /// Maps an efile path and submission id to the entry name inside the zip.
        /// </summary>
        private static string GetEfileSubmissionPackagePath(SubmissionPackagePaths path, string submissionId)
        {
            switch (path)
            {
                case SubmissionPackagePaths.OtDocument:
                case SubmissionPackagePaths.IrsOtDocument:
                {
                    // An empty or null id falls back to "submission". For example, OtDocument with
                    // id "ABC" gives the OtDocument name, then "/ABC.xml", while IrsOtDocument
                    // gives the same name prefixed with "irs/".
                    if (string.IsNullOrEmpty(submissionId))
                    {
                        submissionId = "submission";
                    }

                    string efilePath = SubmissionPackagePaths.OtDocument + "/" + submissionId + ".xml";
                    if (path == SubmissionPackagePaths.IrsOtDocument)
                    {
                        efilePath = "irs/" + SubmissionPackagePaths.OtDocument + "/" + submissionId + ".xml";
                    }

                    return efilePath;
                }
                // Any other path, such as SubmissionConfirmation, throws, so e-file content can
                // only land under the two OtDocument locations.
                default:
                {
                    throw new Exception("Invalid path for efile item");
                }
            }
        }
    }
}
