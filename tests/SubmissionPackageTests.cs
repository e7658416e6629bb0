/*
 * Tests the business and individual plug-ins only through ISubmissionPackage, covering their key,
 * where Build files each efile, manifest and attachment, which inputs they reject, and how they
 * encode and style the state return. Each test creates a plug-in as a host does, adds items, then
 * builds into a temporary file and reads the archive back into a name-to-bytes map, so the
 * assertions check the bytes actually packaged. The stylesheet and the state attachment go to
 * fixed names in the temp folder and are rewritten by each test that uses them.
 */
namespace NY.Submission.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Reflection;
    using System.Text;
    using NY.Business.Default;
    using NY.Individual.Default;
    using Sfs.Taxes.ElectronicFiling;
    using Sfs.Taxes.ElectronicFiling.SubmissionPackager;
    using Sfs.Taxes.ElectronicFiling.SubmissionPackager.Attributes;
    using Xunit;

    public class SubmissionPackageTests
    {
        /// <summary>
        /// The return declares lower-case utf-8, so an upper-case "UTF-8" in packaged output shows
        /// that the plug-in re-encoded it.
        /// </summary>
        private const string Return = "<?xml version=\"1.0\" encoding=\"utf-8\"?><Return><Name>Ann</Name></Return>";

        /// <summary>
        /// The template wraps the root element in Styled, so "&lt;Styled&gt;" in the output tells
        /// whether a transform ran.
        /// </summary>
        private const string StyleSheet = "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\">"
            + "<xsl:template match=\"/\"><Styled><xsl:copy-of select=\"*\"/></Styled></xsl:template></xsl:stylesheet>";

        [Theory]
        [InlineData(typeof(NYBusinessDefaultEfile))]
        [InlineData(typeof(NYIndividualDefaultEfile))]
        public void KeyIsTheAttributeAndTheBuiltFileName(Type type)
        {
            var package = Create(type);

            // The key must match both the attribute and the plug-in assembly's file name, which is
            // how the example host finds a plug-in from a key.
            Assert.Equal(type.GetCustomAttribute<SubmissionPackagePluginAttribute>().Key, package.SubmissionPackageTypeKey);
            Assert.Equal(Path.GetFileName(type.Assembly.Location), package.SubmissionPackageTypeKey);
        }

        /// <summary>
        /// byteManifests and efileManifests are the folders that each plug-in uses for a manifest
        /// given as bytes and for one given as an efile; because the two differ, both manifest
        /// entries remain in the zip.
        /// </summary>
        [Theory]
        [InlineData(typeof(NYBusinessDefaultEfile), SubmissionPackagePaths.OtDocument, SubmissionPackagePaths.IrsOtDocument, "SubmissionConfirmation", "OtDocument")]
        [InlineData(typeof(NYIndividualDefaultEfile), SubmissionPackagePaths.EFILE, SubmissionPackagePaths.IRS_EFILE, "MEF", "EFILE")]
        public void BuildWritesEfilesManifestsAndAttachmentsUnderTheirPaths(Type type, SubmissionPackagePaths statePath, SubmissionPackagePaths irsPath, string byteManifests, string efileManifests)
        {
            var package = Create(type);
            string attachment = Path.Combine(Path.GetTempPath(), "state-attachment.pdf");
            // The attachment is added by path, so its entry name is the file name alone, without
            // the temp folder.
            File.WriteAllText(attachment, "state");

            package.AddEfile(statePath, Efile("ABC", "FF", Return));
            package.AddEfile(irsPath, Efile("ABC", "FF", Return));
            package.AddEfile(irsPath, Efile("", "FF", Return));
            package.AddManifest(Encoding.UTF8.GetBytes("<Manifest/>"));
            package.AddManifest(Efile("ABC", "FF", "<EfileManifest/>"));
            package.AddAttachment(attachment);
            package.AddFederalAttachment("federal.pdf", Encoding.UTF8.GetBytes("federal"));
            // The two IRS efiles differ only in id, and the empty id is named submission, so both
            // are expected as separate entries.
            var entries = Build(package);

            // The enum name is the folder, and the IRS copy goes under "irs/" plus the state
            // folder, for example "irs/EFILE/ABC.xml".
            string state = statePath.ToString();
            // Assert.Equal compares the sequences element by element, so this also checks that
            // entries come back in the order the items were added.
            Assert.Equal(
                new[]
                {
                    state + "/ABC.xml", "irs/" + state + "/ABC.xml", "irs/" + state + "/submission.xml", byteManifests + "/manifest.xml",
                    efileManifests + "/manifest.xml", "attachment/state-attachment.pdf", "irs/attachment/federal.pdf",
                },
                entries.Keys);
            // Matching "<Manifest />" with a space checks the re-serialized XML rather than the
            // input bytes.
            Assert.Contains("<Manifest />", Encoding.UTF8.GetString(entries[byteManifests + "/manifest.xml"]));
            Assert.Contains("<EfileManifest />", Encoding.UTF8.GetString(entries[efileManifests + "/manifest.xml"]));
            Assert.Equal("state", Encoding.UTF8.GetString(entries["attachment/state-attachment.pdf"]));
            Assert.Equal("federal", Encoding.UTF8.GetString(entries["irs/attachment/federal.pdf"]));
            // The asserts expect the submission id to follow the state efile, while the IRS efile
            // is the last one added, whose id is empty.
            Assert.Equal("ABC", package.SubmissionID);
            Assert.Equal("ABC", package.Efile.SubmissionId);
            Assert.Equal("", package.IrsEfile.SubmissionId);
        }

        [Theory]
        [InlineData(typeof(NYBusinessDefaultEfile), SubmissionPackagePaths.OtDocument)]
        [InlineData(typeof(NYIndividualDefaultEfile), SubmissionPackagePaths.EFILE)]
        public void NullEfileAndPathsOtherThanTheDocumentsThrow(Type type, SubmissionPackagePaths statePath)
        {
            var package = Create(type);

            // The cast selects the ITwEfile overload, which must reject null before anything is
            // recorded.
            Assert.Throws<ArgumentNullException>(() => package.AddEfile(statePath, (ITwEfile)null));
            package.AddEfile(statePath, Efile("ABC", "FF", Return));
            // Assert.Throws requires exactly System.Exception, not a subclass, so this pins the
            // type as well as the message for a path outside the document paths, even after a
            // valid efile.
            var error = Assert.Throws<Exception>(() => package.AddEfile(SubmissionPackagePaths.SubmissionConfirmation, Efile("ABC", "FF", Return)));
            Assert.Equal("Invalid path for efile item", error.Message);
        }

        [Fact]
        public void BusinessDeclaresUpperCaseUTF8ForFFPackagesOnly()
        {
            // With no stylesheet, only the package code decides the declaration: FF is re-encoded
            // in upper case, while P keeps the input's "utf-8".
            Assert.Contains("encoding=\"UTF-8\"", StateReturn(new NYBusinessDefaultEfile(), SubmissionPackagePaths.OtDocument, "FF", ""));
            Assert.Contains("encoding=\"utf-8\"", StateReturn(new NYBusinessDefaultEfile(), SubmissionPackagePaths.OtDocument, "P", ""));
        }

        [Fact]
        public void BusinessAppliesAStyleSheetToPartnershipPackagesOnly()
        {
            string styleSheet = WriteStyleSheet();

            // The same stylesheet styles a P return but not an FF one, and a path naming no file
            // silently gives no transform.
            Assert.Contains("<Styled>", StateReturn(new NYBusinessDefaultEfile(), SubmissionPackagePaths.OtDocument, "P", styleSheet));
            Assert.DoesNotContain("<Styled>", StateReturn(new NYBusinessDefaultEfile(), SubmissionPackagePaths.OtDocument, "FF", styleSheet));
            Assert.DoesNotContain("<Styled>", StateReturn(new NYBusinessDefaultEfile(), SubmissionPackagePaths.OtDocument, "P", styleSheet + ".missing"));
        }

        [Fact]
        public void IndividualDeclaresUpperCaseUTF8AndAppliesAStyleSheetToAnyPackage()
        {
            string styleSheet = WriteStyleSheet();
            string styled = StateReturn(new NYIndividualDefaultEfile(), SubmissionPackagePaths.EFILE, "FF", styleSheet);

            Assert.Contains("encoding=\"UTF-8\"", styled);
            Assert.Contains("<Styled>", styled);
            Assert.Contains("encoding=\"UTF-8\"", StateReturn(new NYIndividualDefaultEfile(), SubmissionPackagePaths.EFILE, "I", ""));
            Assert.DoesNotContain("<Styled>", StateReturn(new NYIndividualDefaultEfile(), SubmissionPackagePaths.EFILE, "I", styleSheet + ".missing"));
        }

        private static ISubmissionPackage Create(Type type)
        {
            // A host creates plug-ins with the parameterless constructor, as COM clients do.
            return (ISubmissionPackage)Activator.CreateInstance(type);
        }

        /// <summary>
        /// Encoding.UTF8.GetBytes writes no byte order mark, so any mark in the output would come
        /// from the plug-in.
        /// </summary>
        private static ITwEfile Efile(string submissionId, string package, string xml)
        {
            return new TwEfile(submissionId, package, Encoding.UTF8.GetBytes(xml));
        }

        private static string WriteStyleSheet()
        {
            // The same path is rewritten on each call, so tests using it see identical content.
            string styleSheet = Path.Combine(Path.GetTempPath(), "ny-submission-test.xsl");
            File.WriteAllText(styleSheet, StyleSheet);
            return styleSheet;
        }

        /// <summary>
        /// Adds a state return and gives the packaged entry, checking it has no byte order mark.
        /// </summary>
        private static string StateReturn(ISubmissionPackage package, SubmissionPackagePaths statePath, string packageCode, string styleSheetUri)
        {
            package.AddEfile(statePath, Efile("ABC", packageCode, Return), styleSheetUri);
            // The key is built from the enum name and the id, for example "EFILE/ABC.xml", and the
            // indexer throws if the plug-in filed the return elsewhere.
            byte[] data = Build(package)[statePath + "/ABC.xml"];
            // A UTF-8 byte order mark would make the first byte 0xEF instead of '<'.
            Assert.Equal((byte)'<', data[0]);
            return Encoding.UTF8.GetString(data);
        }

        private static Dictionary<string, byte[]> Build(ISubmissionPackage package)
        {
            // GetTempFileName creates an empty file with a unique name, so each Build gets its own
            // target.
            string file = Path.GetTempFileName();
            package.Build(file);
            var entries = new Dictionary<string, byte[]>();
            using (var archive = ZipFile.OpenRead(file))
            {
                foreach (var entry in archive.Entries)
                {
                    using (var stream = entry.Open())
                    using (var data = new MemoryStream())
                    {
                        stream.CopyTo(data);
                        // Add throws on a repeated name, so an archive holding one entry name
                        // twice fails here instead of hiding a copy.
                        entries.Add(entry.FullName, data.ToArray());
                    }
                }
            }

            File.Delete(file);
            return entries;
        }
    }
}
