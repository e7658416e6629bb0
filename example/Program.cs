// Does the host's part, which is not rebuilt here: loads the plug-in whose key is given, creates it
// as a COM host does and builds a submission package from files through ISubmissionPackage.
namespace Example
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Reflection;
    using Sfs.Taxes.ElectronicFiling;
    using Sfs.Taxes.ElectronicFiling.SubmissionPackager;
    using Sfs.Taxes.ElectronicFiling.SubmissionPackager.Attributes;

    public static class Program
    {
        /// <summary>
        /// Main returns 1 on a usage error, on a key with no matching plug-in, or on an
        /// IOException, and returns 0 after it prints the submission id and each zip entry name; it
        /// catches no other exceptions.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: KEY OUT.zip RETURN.xml [--id ID] [--package CODE] [--xsl STYLE.xsl] [--irs IRS.xml] [--manifest MANIFEST.xml] [--attach FILE]... [--federal-attach FILE]...");
                return 1;
            }

            string key = args[0];
            var options = new List<KeyValuePair<string, string>>();
            // Options are read in pairs from the fourth argument on, and a trailing argument
            // without a value is dropped: with six arguments, i is 3, then 5, and 5 + 1 < 6 fails,
            // so only the pair at 3 and 4 is kept.
            for (int i = 3; i + 1 < args.Length; i += 2)
            {
                options.Add(new KeyValuePair<string, string>(args[i], args[i + 1]));
            }

            // A repeated option gives its last value, and an absent one gives null, because
            // LastOrDefault returns a default pair whose Value is null; --attach and
            // --federal-attach are read from the full list below instead, so each repeat adds a
            // file.
            Func<string, string> option = name => options.LastOrDefault(o => o.Key == name).Value;
            // The key also serves as the assembly's file name beside the executable, and the
            // plug-in is the first type whose attribute carries that same key; a missing file
            // gives null rather than an exception.
            string file = Path.Combine(AppContext.BaseDirectory, key);
            Type type = File.Exists(file)
                ? Assembly.LoadFrom(file).GetTypes().FirstOrDefault(t => t.GetCustomAttribute<SubmissionPackagePluginAttribute>()?.Key == key)
                : null;
            if (type == null)
            {
                Console.Error.WriteLine("No plug-in has the key " + key);
                return 1;
            }

            // The host knows where each plug-in files the state and the IRS return.
            bool business = key == "NY.Business.Default.Submission.dll";
            var statePath = business ? SubmissionPackagePaths.OtDocument : SubmissionPackagePaths.EFILE;
            var irsPath = business ? SubmissionPackagePaths.IrsOtDocument : SubmissionPackagePaths.IRS_EFILE;
            try
            {
                var package = (ISubmissionPackage)Activator.CreateInstance(type);
                // Declaring efile as ITwEfile makes the call below pick the overload that takes
                // ITwEfile and a stylesheet; a missing --xsl is passed as an empty string, not
                // null. Both efiles share the --id and --package values.
                ITwEfile efile = new TwEfile(option("--id"), option("--package"), File.ReadAllBytes(args[2]));
                package.AddEfile(statePath, efile, option("--xsl") ?? "");
                if (option("--irs") != null)
                {
                    ITwEfile irsEfile = new TwEfile(option("--id"), option("--package"), File.ReadAllBytes(option("--irs")));
                    package.AddEfile(irsPath, irsEfile);
                }

                if (option("--manifest") != null)
                {
                    package.AddManifest(File.ReadAllBytes(option("--manifest")));
                }

                // Attachments are added in command-line order, with state and federal files
                // interleaved as given.
                foreach (var o in options)
                {
                    if (o.Key == "--attach")
                    {
                        package.AddAttachment(o.Value);
                    }
                    else if (o.Key == "--federal-attach")
                    {
                        package.AddFederalAttachment(o.Value);
                    }
                }

                package.Build(args[1]);
                Console.WriteLine(package.SubmissionID);
                // Reopening the written zip lists its entries in stored order, which shows the
                // paths that the plug-in chose.
                using (var archive = ZipFile.OpenRead(args[1]))
                {
                    foreach (var entry in archive.Entries)
                    {
                        Console.WriteLine(entry.FullName);
                    }
                }
            }
            catch (IOException e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }

            return 0;
        }
    }
}
