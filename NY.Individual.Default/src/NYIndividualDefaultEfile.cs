/*
 * Builds a New York individual e-file submission package, mostly by passing each
 * ISubmissionPackage member straight to DefaultSubmissionPackage with a fixed package path. Its
 * own logic covers ITwEfile submissions that come with a stylesheet URI. It records the efile,
 * loads its bytes as XML and applies the XSLT only when that file exists on disk. It then
 * re-encodes the result through UpperCaseUTF8Encoding and adds it to the zip builder under a path
 * from GetEfileSubmissionPackagePath. Byte-array manifests go to the MEF path and ITwEfile
 * manifests to the EFILE path, and Build assembles the archive in the base class.
 */
namespace NY.Individual.Default
{
    using System;
    using System.IO;
    using System.Xml;
    using System.Xml.Xsl;
    using System.Xml.XPath;
    using System.Runtime.InteropServices;

    using Sfs.Utilities.Xml;
    using Sfs.Taxes;
    using Sfs.Taxes.ElectronicFiling;
    using Sfs.Taxes.ElectronicFiling.SubmissionPackager;
    using Sfs.Taxes.ElectronicFiling.SubmissionPackager.Attributes;
    using Sfs.Taxes.ElectronicFiling.ZipArchiver;

    /// <summary>
    /// AutoDual and a fixed Guid expose the class to COM under a stable class ID, and the plugin
    /// attribute's name matches the key returned by SubmissionPackageTypeKey.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    [Guid("6D3BB14F-559F-4193-A81C-146FDCA18DA4")]
    [SubmissionPackagePlugin("NY.Individual.Default.Submission.dll")]
    public class NYIndividualDefaultEfile : DefaultSubmissionPackage, ISubmissionPackage
    {
        /// <summary>
        /// COM creation needs a public parameterless constructor.
        /// </summary>
        public NYIndividualDefaultEfile() { }

        /// <summary>
        /// Hands the archive builder to the base class.
        /// </summary>
        public NYIndividualDefaultEfile(IZipArchiveBuilder zipArchiveBuilder)
            : base(zipArchiveBuilder) { }

        #region ISubmissionPackage Members

        public string SubmissionPackageTypeKey
        {
            get { return "NY.Individual.Default.Submission.dll"; }
        }

        /// <summary>
        /// These getters return inherited fields as they stand and add no state of their own.
        /// </summary>
        public string SubmissionID
        {
            get { return submissionId; }
        }

        public XmlDocument SubmissionManifest
        {
            get { return submissionManifest; }
        }

        public XslCompiledTransform SubmissionManifestTransform
        {
            get { return submissionManifestTransform; }
        }

        public IEfile Efile
        {
            get { return efile; }
        }

        public IEfile IrsEfile
        {
            get { return irsEfile; }
        }

        public IBinaryAttachmentCollection Attachments
        {
            get { return attachments; }
        }

        public IBinaryAttachmentCollection IrsAttachments
        {
            get { return irsAttachments; }
        }

        public void AddEfile(SubmissionPackagePaths path, string efileFileNamePath,
            string submissionId)
        {
            base.AddEfile(path, efileFileNamePath, submissionId);
        }

        public void AddEfile(SubmissionPackagePaths path, IEfile efile)
        {
            base.AddEfile(path, efile);
        }

        public void AddEfile(SubmissionPackagePaths path, string submissionId,
            byte[] efile)
        {
            base.AddEfile(path, submissionId, efile);
        }

        public void AddEfile(SubmissionPackagePaths path, string submissionId,
            byte[] efile, string styleSheetUri)
        {
            base.AddEfile(path, submissionId, efile, styleSheetUri);
        }

        public void AddEfile(SubmissionPackagePaths path, string submissionId,
            byte[] efile, XslCompiledTransform transform)
        {
            base.AddEfile(path, submissionId, efile, transform);
        }

        /// <summary>
        /// An empty stylesheet URI makes the private overload skip the transform.
        /// </summary>
        public void AddEfile(SubmissionPackagePaths path, ITwEfile efile)
        {
            AddEfile(path, efile, "");
        }

        public void AddEfile(SubmissionPackagePaths path, ITwEfile efile,
            string styleSheetUri)
        {
            // The null check runs before SetEfile, so nothing is recorded for a null efile.
            if (efile == null)
            {
                throw new ArgumentNullException("efile");
            }

            SetEfile(path, efile);

            // The stream only feeds the XML load, so disposing it after the call is fine.
            using (MemoryStream ms = new MemoryStream(efile.Data))
            {
                AddEfile(path, efile.SubmissionId, styleSheetUri, ms);
            }
        }

        public void AddEfile(SubmissionPackagePaths path, ITwEfile efile, XslCompiledTransform transform)
        {
            base.AddEfile(path, efile, transform);
        }

        /// <summary>
        /// Writes one efile document into the archive, optionally transformed, under the path for
        /// its submission ID.
        /// </summary>
        private void AddEfile(SubmissionPackagePaths path, string submissionId,
            string styleSheetUri, Stream stream)
        {
            XmlDocument xdoc = new XmlDocument();

            // Rewinds so the load reads from the first byte even if the stream was already read.
            stream.Position = 0;
            xdoc.Load(stream);


            // A missing or nonexistent stylesheet is skipped without error, and the document is
            // stored untransformed.
            if (!string.IsNullOrEmpty(styleSheetUri) &&
                System.IO.File.Exists(styleSheetUri))
            {
                // The transform result replaces xdoc through the ref parameter.
                XmlTransformer.DoTransformXml(ref xdoc, styleSheetUri,
                    new XsltArgumentList(), new XsltSettings());
            }

            // newStream is not in its own using because it is handed to the zip builder. Add is
            // called inside the writer's using block, while the writer and stream are still open.
            MemoryStream newStream = new MemoryStream();
            using (var writer = new StreamWriter(newStream,
                new UpperCaseUTF8Encoding()))
            {
                xdoc.Save(writer);
                zipArchiveBuilder.Add(GetEfileSubmissionPackagePath(path,
                    submissionId), newStream);
            }
        }

        /// <summary>
        /// Overloads taking raw bytes use the MEF path, while those taking an ITwEfile use the
        /// EFILE path.
        /// </summary>
        public void AddManifest(byte[] manifest)
        {
            base.AddManifest(SubmissionPackagePaths.MEF, manifest);
        }

        public void AddManifest(byte[] manifest, string styleSheetUri)
        {
            base.AddManifest(SubmissionPackagePaths.MEF, manifest,
                                styleSheetUri);
        }

        public void AddManifest(byte[] manifest, XslCompiledTransform transform)
        {
            base.AddManifest(SubmissionPackagePaths.MEF, manifest, transform);
        }

        public void AddManifest(ITwEfile efile)
        {
            base.AddManifest(SubmissionPackagePaths.EFILE, efile);
        }

        public void AddManifest(ITwEfile efile, string styleSheetUri)
        {
            base.AddManifest(SubmissionPackagePaths.EFILE,
                efile, styleSheetUri);
        }

        public void AddManifest(ITwEfile efile,
            XslCompiledTransform transform)
        {
            base.AddManifest(SubmissionPackagePaths.EFILE,
                efile, transform);
        }

        public void AddAttachment(string attachmentFileName)
        {
            base.AddAttachment(attachmentFileName);
        }

        public void AddAttachment(string attachmentFileName, byte[] attachmentZip)
        {
            base.AddAttachment(attachmentFileName, attachmentZip);
        }

        public void AddAttachment(IBinaryAttachment attachment)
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

        public void AddFederalAttachment(IBinaryAttachment attachment)
        {
            base.AddFederalAttachment(attachment);
        }

        /// <summary>
        /// new hides the base Build, and both overloads only delegate to it.
        /// </summary>
        public new void Build()
        {
            base.Build();
        }

        public new void Build(string submissionPackageFileName)
        {
            base.Build(submissionPackageFileName);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Maps an efile path and ID to an archive entry name, using the enum's name as the folder.
        /// For example, EFILE with "123" gives "EFILE/123.xml" and IRS_EFILE with "123" gives
        /// "irs/EFILE/123.xml".
        /// </summary>
        private static string GetEfileSubmissionPackagePath(SubmissionPackagePaths
            path, string submissionId)
        {
            switch (path)
            {
                case SubmissionPackagePaths.EFILE:
                case SubmissionPackagePaths.IRS_EFILE:
                    // A null or empty ID becomes "submission", for example "EFILE/submission.xml".
                    if (string.IsNullOrEmpty(submissionId))
                    {
                        submissionId = "submission";
                    }

                    string p = SubmissionPackagePaths.EFILE + "/" + submissionId + ".xml";
                    if (path == SubmissionPackagePaths.IRS_EFILE)
                    {
                        p = "irs/" + SubmissionPackagePaths.EFILE + "/" + submissionId + ".xml";
                    }
                    return p;
            }

            // Any path other than EFILE or IRS_EFILE is rejected here.
            throw new Exception("Invalid path for efile item");
        }

        #endregion
    }
}
