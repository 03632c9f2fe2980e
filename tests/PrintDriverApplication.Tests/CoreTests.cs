/*
 * Unit tests for the print driver's helpers: parsing error codes into types and texts, protecting
 * command-line arguments, encrypting strings, serializing print jobs and filtering log lines by
 * level. Most checks are round trips, comparing what goes in with what comes back rather than
 * fixing an encoded form. SplitCommandLine is the test's own reader for ProtectArguments' output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using DocuSign.PrintDriverApplication.Helpers;
using DocuSign.PrintDriverApplication.Model;
using DocuSign.PrinterDriverApplication;
using Xunit;

namespace DocuSign.PrintDriverApplication.Tests
{
    public class CoreTests
    {
        [Theory]
        [InlineData("12007", ErrorType.Disconnected)]
        [InlineData("12002", ErrorType.TimedOut)]
        [InlineData("105", ErrorType.Cancelled)]
        [InlineData("EDIT_LOCK_NOT_LOCK_OWNER", ErrorType.EnvelopeLocked)]
        [InlineData("EDIT_LOCK_INVALID_STATE_FOR_LOCK", ErrorType.EnvelopeUnavailable)]
        [InlineData("AUTHORIZATION_INVALID_TOKEN", ErrorType.InvalidToken)]
        [InlineData("ENVELOPE_ALLOWANCE_EXCEEDED", ErrorType.EnvelopeAllowanceExceeded)]
        [InlineData("exception", ErrorType.Unknown)]
        public void ErrorCodeParseGivesItsTypeWithTextAndTitle(string code, ErrorType type)
        {
            var envelope = ErrorCode.Parse(code);
            // The same code is parsed once as an envelope error and once with the template flag,
            // so their texts can be compared.
            var template = ErrorCode.Parse(code, true);

            Assert.Equal(type, envelope.ErrorType);
            Assert.True(template.IsTemplate);
            // Only locked and unavailable name the template; the cancelled error says nothing.
            bool templateText = type == ErrorType.EnvelopeLocked || type == ErrorType.EnvelopeUnavailable;
            Assert.Equal(templateText, envelope.Description != template.Description);
            Assert.Equal(templateText, envelope.ToFriendlyString() != template.ToFriendlyString());
            Assert.Equal(type == ErrorType.Cancelled, envelope.Description == "" && envelope.ToFriendlyString() == "");
            // An unrecognised code shares the description of an empty code, which is how the
            // Unknown row is told apart.
            Assert.Equal(type == ErrorType.Unknown, envelope.Description == ErrorCode.Parse("").Description);
        }

        [Fact]
        public void ProtectArgumentsComeBackAsTheProgramReadsThem()
        {
            // The cases cover a space, embedded quotes, a trailing backslash, backslashes before a
            // quote, an empty argument and a lone dash; each must survive quoting and re-splitting
            // unchanged.
            string[] args = { "plain", "with space", "say \"hi\"", @"C:\Logs\", @"a\\""b", @"end\\", "", "-" };

            Assert.Equal(args, SplitCommandLine(ArgumentService.ProtectArguments(args)));
            // With no arguments the result is an empty string, not a pair of quotes.
            Assert.Equal("", ArgumentService.ProtectArguments());
        }

        [Fact]
        public void CryptoHelperDecryptsWhatItEncrypted()
        {
            string secret = "client-id ünïcode " + Guid.NewGuid();
            string phrase = CryptoHelper.GeneratePhrase(Guid.NewGuid().ToString(), "stored credential");

            // With a null phrase the helper falls back on its own default and still round-trips.
            Assert.Equal(secret, CryptoHelper.DecryptFromBase64(CryptoHelper.EncryptToBase64(secret), null));
            Assert.Equal(secret, CryptoHelper.DecryptFromBase64(CryptoHelper.EncryptToBase64(secret, phrase), phrase));
            Assert.NotEqual(phrase, CryptoHelper.GeneratePhrase(Guid.NewGuid().ToString(), "stored credential"));
            string encrypted = CryptoHelper.EncryptToBase64(secret, phrase);
            // Decrypting with a missing phrase may throw CryptographicException or return other
            // text; either outcome passes, and only getting the secret back fails.
            try
            {
                Assert.NotEqual(secret, CryptoHelper.DecryptFromBase64(encrypted, null));
            }
            catch (CryptographicException)
            {
            }
        }

        [Fact]
        public void PrintJobComesBackFromItsBytes()
        {
            var job = new PrintJob
            {
                Name = "Quarterly report",
                Content = new byte[] { 0, 1, 2, 254, 255 },
                Type = PrintAction.SendToExistingTemplate,
                EnvelopeId = Guid.NewGuid(),
                TemplateDocumentId = 3,
                DateCreated = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Local),
                UseOcr = true,
                OcrSettings = new OcrSettings("1-3", "en,de", true, false, true, false)
            };

            // Content's 0 and 255 bytes test both ends of the byte range; DateTime equality
            // compares ticks only, so Kind is not checked.
            var copy = PrintJob.Parse(job.GetBytes());

            Assert.Equal(job.Name, copy.Name);
            Assert.Equal(job.Content, copy.Content);
            Assert.Equal(job.Type, copy.Type);
            Assert.Equal(job.EnvelopeId, copy.EnvelopeId);
            Assert.Equal(job.TemplateDocumentId, copy.TemplateDocumentId);
            Assert.Equal(job.DateCreated, copy.DateCreated);
            Assert.True(copy.UseOcr);
            // The constructor's six arguments are expected back in this property order: pages,
            // languages, skip existing text, orientation, frames, text.
            Assert.Equal(new object[] { "1-3", "en,de", true, false, true, false }, new object[] { copy.OcrSettings.OcrPages, copy.OcrSettings.OcrLanguages,
                copy.OcrSettings.SkipPagesHavingExistingExtractableText, copy.OcrSettings.SetPageOrientation, copy.OcrSettings.ShowFrames, copy.OcrSettings.ShowText });
        }

        [Fact]
        public void LoggerWritesWhatPassesItsLevelOnly()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            // The file of the day: the date goes before the extension.
            string dayPath = Path.ChangeExtension(path, DateTime.Now.ToString("yyyyMMdd") + ".txt");
            try
            {
                // At WARNING, the TRACE and DEBUG lines below are dropped while WARNING and ERROR
                // pass.
                var logger = new Logger(path, Logger.Levels.WARNING);
                logger.Log(Logger.Levels.TRACE, "dropped-trace");
                logger.Log(Logger.Levels.DEBUG, "debug-line", "File.cs", "Member", 12);
                logger.Log(Logger.Levels.WARNING, "warning-line");
                logger.Log(Logger.Levels.ERROR, new InvalidOperationException("error-line"));
                // Changing Level at runtime takes effect on the next call, which lets kept-trace
                // through.
                logger.Level = Logger.Levels.TRACE;
                logger.Log(Logger.Levels.TRACE, "kept-trace");

                // For a path X.txt, ChangeExtension with yyyyMMdd.txt gives X.<yyyyMMdd>.txt.
                string log = File.ReadAllText(dayPath);
                Assert.DoesNotContain("dropped-trace", log);
                Assert.DoesNotContain("debug-line", log);
                Assert.Contains("warning-line", log);
                Assert.Contains("error-line", log);
                Assert.Contains("kept-trace", log);
            }
            finally
            {
                // File.Delete doesn't throw when the file is missing.
                File.Delete(dayPath);
            }
        }

        /// <summary>
        /// Splits a command line by the rules Windows programs read their arguments with: 2n
        /// backslashes before a quote give n and the quote delimits, 2n+1 give n and a quote,
        /// other backslashes stay as they are.
        /// </summary>
        private static List<string> SplitCommandLine(string line)
        {
            var args = new List<string>();
            var current = new StringBuilder();
            bool quoted = false, started = false;
            for (int i = 0; i < line.Length; i++)
            {
                // Counts a run of backslashes but never the line's last character, so two
                // backslashes ending the line stay two via the else branch.
                int slashes = 0;
                while (line[i] == '\\' && i + 1 < line.Length)
                {
                    slashes++;
                    i++;
                }
                if (line[i] == '"')
                {
                    // Example: "x y" \"z splits into x y and "z, since the lone backslash before
                    // the last quote gives a literal quote.
                    current.Append('\\', slashes / 2);
                    if (slashes % 2 == 1)
                    {
                        current.Append('"');
                    }
                    else
                    {
                        quoted = !quoted;
                    }
                    // A quote marks the argument started even if empty, so a pair of quotes alone
                    // yields an empty argument.
                    started = true;
                }
                else if (line[i] == ' ' && !quoted)
                {
                    // Backslashes not before a quote are kept literally.
                    current.Append('\\', slashes);
                    if (started)
                    {
                        args.Add(current.ToString());
                        current.Clear();
                        started = false;
                    }
                }
                else
                {
                    current.Append('\\', slashes).Append(line[i]);
                    started = true;
                }
            }
            // Adds the last argument, which no trailing space ended.
            if (started)
            {
                args.Add(current.ToString());
            }
            return args;
        }
    }
}
