/*
 * Checks NLogHelper in two ways: a theory starts the example program in a child process with a
 * temporary config home and reads back the log path it prints, and facts call the helper
 * in-process. The in-process facts share the one lazily built configuration, so each fact uses its
 * own idents. Some facts also add targets to that shared configuration, so their names must not
 * clash.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using NLog;
using NLog.Config;
using NLog.Targets;
using NLog.Targets.Wrappers;
using Xunit;

namespace Jaltelio.Common.Utils.Logging.Tests
{
    /// <summary>
    /// XmlConfig is one lazy value per process, so each test uses idents of its own; the order of
    /// the configuration copies is tried in separate runs of the example.
    /// </summary>
    public class NLogHelperTests
    {
        private static XmlLoggingConfiguration Config => NLogHelper.XmlConfig.Value;

        [Theory]
        [InlineData(null, true, "/logs/Meter_Slot1.log")]
        [InlineData("<nlog><broken", true, "/logs/Meter_Slot1.log")]
        [InlineData("Settings_BASE", true, "/logs/Settings_Slot1.log")]
        [InlineData("<nlog><broken", false, @" C:\GenesisLog\Meter_Slot1.log")]
        public void XmlConfigPrefersASettingsFolderCopyThatParses(string settingsCopy, bool programCopy, string expectedFile)
        {
            // The temporary home becomes XDG_CONFIG_HOME for the child, where the settings-folder
            // copy of NlogConfig.xml is written.
            string home = Directory.CreateTempSubdirectory().FullName;
            string program = AppContext.BaseDirectory;
            if (!programCopy)
            {
                // The separate folder holds only the files matching the library prefix plus
                // NLog.dll.
                program = Directory.CreateTempSubdirectory().FullName;
                foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "Jaltelio.Common.Utils.Logging*").Append(Path.Combine(AppContext.BaseDirectory, "NLog.dll")))
                {
                    File.Copy(file, Path.Combine(program, Path.GetFileName(file)));
                }
            }
            if (settingsCopy != null)
            {
                string settingsDir = Directory.CreateDirectory(Path.Combine(home, "Genesis\\")).FullName;
                // A value starting with "<" is written as it stands, as broken XML. Otherwise the
                // program-folder file has Meter_BASE renamed. For example, "Settings_BASE" with
                // slot 1 logs to Settings_Slot1.log, which shows the settings copy was chosen.
                File.WriteAllText(Path.Combine(settingsDir, "NlogConfig.xml"), settingsCopy.StartsWith("<")
                    ? settingsCopy
                    : File.ReadAllText(NLogHelper.GetCurrentApplicationFolder()).Replace("Meter_BASE", settingsCopy));
            }
            ProcessStartInfo start = new ProcessStartInfo("dotnet")
            {
                ArgumentList = { Path.Combine(program, "Jaltelio.Common.Utils.Logging.Example.dll"), "hello", "1" },
                RedirectStandardOutput = true,
            };
            // Only the child process sees this variable, so the test process keeps its own
            // configuration.
            start.Environment["XDG_CONFIG_HOME"] = home;

            using Process example = Process.Start(start);
            // Reading stdout to the end before WaitForExit keeps the child from blocking on a full
            // pipe.
            string output = example.StandardOutput.ReadToEnd().Trim();
            example.WaitForExit();

            Assert.Equal(0, example.ExitCode);
            Assert.EndsWith(expectedFile, output);
            // Substring(2) drops the ident "1" and its space, leaving the printed path.
            // Path.Combine resolves that path against the program folder when it is relative.
            Assert.Contains("|INFO|1|hello", File.ReadAllText(Path.Combine(program, output.Substring(2))));
        }

        [Fact]
        public void CreateOrGetLoggerUsesTheSharedConfiguration()
        {
            ILogger logger = NLogHelper.CreateOrGetLogger("Shared");

            Assert.Equal("Shared", logger.Name);
            // A logger with no slot target has no file, so GetPath gives an empty string.
            Assert.Same(Config, logger.Factory.Configuration);
            Assert.Equal("", NLogHelper.GetPath(logger));
        }

        [Fact]
        public void CreateOrGetMultiLoggerClonesTheTemplateOnce()
        {
            ILogger logger = NLogHelper.CreateOrGetMultiLogger("T1");
            Target slot = Config.FindTargetByName("T1");
            // This second call with the same ident must reuse the slot, which is checked below by
            // a single target and a single rule for T1.
            NLogHelper.CreateOrGetMultiLogger("T1");

            BufferingTargetWrapper template = (BufferingTargetWrapper)Config.FindTargetByName("MeterBase");
            FileTarget templateFile = (FileTarget)template.WrappedTarget;
            BufferingTargetWrapper wrapper = Assert.IsType<BufferingTargetWrapper>(slot);
            FileTarget file = Assert.IsType<FileTarget>(wrapper.WrappedTarget);
            Assert.Equal(template.BufferSize, wrapper.BufferSize);
            Assert.Equal(template.FlushTimeout, wrapper.FlushTimeout);
            // With ident T1 and the default "Slot" prefix, a template name Meter_BASE.log becomes
            // Meter_SlotT1.log.
            Assert.Equal(templateFile.FileName.ToString().Replace("BASE", "SlotT1"), file.FileName.ToString());
            Assert.Equal(templateFile.ArchiveFileName.ToString().Replace("BASE", "SlotT1"), file.ArchiveFileName.ToString());
            Assert.Equal(templateFile.ArchiveAboveSize, file.ArchiveAboveSize);
            Assert.True(logger.IsInfoEnabled);
            Assert.False(logger.IsDebugEnabled);

            Assert.Same(slot, Config.FindTargetByName("T1"));
            Assert.Single(Config.LoggingRules, rule => rule.LoggerNamePattern == "T1");

            logger.Info("through the buffer");
            // The buffering wrapper holds events until its buffer fills or times out, so the flush
            // is what puts the line in the file.
            logger.Factory.Flush();
            string path = NLogHelper.GetPath(logger);
            Assert.Equal(Path.Combine(AppContext.BaseDirectory, "logs", "Meter_SlotT1.log"), Path.GetFullPath(path));
            Assert.Contains("through the buffer", File.ReadAllText(path));
        }

        [Fact]
        public void CreateOrGetMultiLoggerClonesATemplateWithoutArchiveName()
        {
            // The template's name is the base name plus "Base", and it has no ArchiveFileName, so
            // the clone must also have none.
            Config.AddTarget("NoArchiveBase", new FileTarget("NoArchiveBase") { FileName = "NoArchive_BASE.log" });

            ILogger logger = NLogHelper.CreateOrGetMultiLogger("A1", "Slot", "NoArchive");

            Assert.Equal("NoArchive_SlotA1.log", NLogHelper.GetPath(logger));
            Assert.Null(((FileTarget)Config.FindTargetByName("A1")).ArchiveFileName);
        }

        [Fact]
        public void CreateOrGetMultiLoggerWithoutTemplateBuildsAPlainFileTarget()
        {
            // No PlainBase target exists, so the helper builds a plain FileTarget. It enables
            // Debug but not Trace.
            ILogger logger = NLogHelper.CreateOrGetMultiLogger("P1", "Bay", "Plain");

            Assert.IsType<FileTarget>(Config.FindTargetByName("P1"));
            Assert.Equal(@"C:\GenesisLog\Plain_BayP1.log", NLogHelper.GetPath(logger));
            Assert.True(logger.IsDebugEnabled);
            Assert.False(logger.IsTraceEnabled);
        }
    }
}
