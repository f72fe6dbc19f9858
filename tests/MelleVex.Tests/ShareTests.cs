/*
 * Tests the shared services: localization files, temperature conversion and unit events, the
 * update check and firmware download against a local HTTP server, GroupTask pausing, GUI
 * configuration persistence and property validation. UpdateServer is a class fixture, so xUnit
 * starts it once before the first test here and disposes it after the last. Repo.Path finds the
 * repository root, where the server's files live.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MelleVex.Share;
using MelleVex.Share.Common;
using MelleVex.Share.Localization;
using MelleVex.Share.Services;
using Xunit;

namespace MelleVex.Tests
{
    public static class Repo
    {
        /// <summary>A path from the repository root, which holds the stubs folder.</summary>
        public static string Path(string relative)
        {
            // Climbs from the test binaries until a folder containing "stubs" appears; with no
            // such ancestor, dir becomes null and the loop throws.
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(System.IO.Path.Combine(dir.FullName, "stubs")))
                dir = dir.Parent;
            return System.IO.Path.Combine(dir.FullName, relative);
        }
    }

    /// <summary>The update server stand-in, served by python3 -m http.server on 127.0.0.1:8765.</summary>
    public sealed class UpdateServer : IDisposable
    {
        public const string Uri = "http://127.0.0.1:8765/update.xml";
        private readonly Process _server;

        public UpdateServer()
        {
            var folder = Repo.Path("stubs/update-server");
            // Waits for the script to finish so its files exist before the server starts serving
            // them.
            Process.Start(new ProcessStartInfo("python3", "make_firmware.py") { WorkingDirectory = folder, UseShellExecute = false }).WaitForExit();
            _server = Process.Start(new ProcessStartInfo("python3", "-m http.server 8765 --bind 127.0.0.1")
                { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
            // Tries to connect up to 100 times, 100 ms apart (about 10 seconds), and returns on
            // the first success; if none succeeds, the constructor still returns.
            for (int i = 0; i < 100; i++, Thread.Sleep(100))
            {
                try
                {
                    using (new TcpClient("127.0.0.1", 8765))
                        return;
                }
                catch (SocketException)
                {
                }
            }
        }

        /// <summary>
        /// Killing the server process frees port 8765 for the next run.
        /// </summary>
        public void Dispose() => _server.Kill();
    }

    public class ShareTests : IClassFixture<UpdateServer>
    {
        public enum Key { Hello, Bye }

        /// <summary>A localization service of the module "Test" over a folder of its own.</summary>
        private class TestLocalization : LocalizationServiceTemplate<Key>
        {
            /// <summary>
            /// Static because the test sets it before constructing the service, and LoadLanguages
            /// reads it.
            /// </summary>
            public static string Folder;
            public TestLocalization() : base("Test") { }
            protected override void LoadLanguages() => LoadDictionaryFromDirectory(Folder);
        }

        /// <summary>
        /// Writes one Text per key with the value "key in name", e.g. "Bye in English".
        /// </summary>
        private static void WriteLanguage(string folder, string name, params string[] keys)
            => File.WriteAllText(Path.Combine(folder, name + ".language"),
                $"<Language Name=\"{name}\"><Module Name=\"Test\">"
                + string.Concat(keys.Select(k => $"<Text key=\"{k}\" value=\"{k} in {name}\"/>")) + "</Module></Language>");

        [Fact]
        public void LoadsCompleteLanguageFilesAndNamesOneMissingAKey()
        {
            TestLocalization.Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            WriteLanguage(TestLocalization.Folder, "English", "Hello", "Bye");

            var service = new TestLocalization();
            Assert.Equal(new[] { "English" }, service.Languages);
            Assert.Equal("Bye in English", service.GetLocalizationString(Key.Bye));

            // The folder keeps English, so the next service sees both files and must reject
            // Deutsch, which lacks Bye, naming the file in its message.
            WriteLanguage(TestLocalization.Folder, "Deutsch", "Hello");
            Assert.Contains("Deutsch.language", Assert.Throws<InvalidOperationException>(() => new TestLocalization()).Message);
        }

        [Fact]
        public void ConvertsTemperaturesAndTellsOfAUnitChange()
        {
            // The third argument is decimal places; 0 °F is (0 − 32) × 5/9 + 273.15 ≈ 255.372222
            // K.
            Assert.Equal(212, TemperatureUnitService.ConverterTemperatureValue(100, DegreeUnit.Celsius, DegreeUnit.Fahrenheit), 9);
            Assert.Equal(0, TemperatureUnitService.ConverterTemperatureValue(273.15, DegreeUnit.Kelvin, DegreeUnit.Celsius), 9);
            Assert.Equal(255.372222, TemperatureUnitService.ConverterTemperatureValue(0, DegreeUnit.Fahrenheit, DegreeUnit.Kelvin), 5);

            // A shared instance, so the finally removes the handler and resets to Celsius; the
            // assertion assumes the unit is Celsius when the test starts.
            var service = TemperatureUnitService.GetInstance();
            var changes = new List<TemperatureUnitChangedEventArgs>();
            TemperatureUnitChangedEventHandler handler = (s, e) => changes.Add(e);
            service.TemperatureUnitChangedEvent += handler;
            try
            {
                service.CurrentUnit = DegreeUnit.Kelvin;
                // Single() requires exactly one event for one change.
                Assert.Equal((DegreeUnit.Celsius, DegreeUnit.Kelvin), (changes.Single().OldUnit, changes.Single().NewUnit));
            }
            finally
            {
                service.TemperatureUnitChangedEvent -= handler;
                service.CurrentUnit = DegreeUnit.Celsius;
            }
        }

        [Fact]
        public async Task ReadsTheUpdateInformationFromTheServer()
        {
            var older = new SoftwareUpdateService("1.0.9.9", UpdateServer.Uri);
            // IsNewVersionAvailable stays false until CheckInfoFromServer has run.
            Assert.False(older.IsNewVersionAvailable); // before the check
            await older.CheckInfoFromServer();
            Assert.Equal("1.1.0.0", older.LatestVersion);
            Assert.True(older.IsNewVersionAvailable);
            // The keys are sorted so the comparison does not depend on dictionary order.
            Assert.Equal(new[] { "upTEC", "upTEMP" }, older.FirmwareInfos.Keys.OrderBy(k => k));

            var current = new SoftwareUpdateService("1.1.0.0", UpdateServer.Uri);
            await current.CheckInfoFromServer();
            Assert.False(current.IsNewVersionAvailable);

            // Port 1 has no server; ThrowsAnyAsync accepts any exception type, including derived
            // ones.
            await Assert.ThrowsAnyAsync<Exception>(() => new SoftwareUpdateService("1.0", "http://127.0.0.1:1/update.xml").CheckInfoFromServer());
        }

        [Fact]
        public async Task DownloadsAFirmwareIntoThePublicDownloadsFolder()
        {
            // Points PUBLIC at a temp folder, so the firmware lands under its Downloads folder, as
            // the assertion below checks.
            Environment.SetEnvironmentVariable("PUBLIC", Path.Combine(Path.GetTempPath(), "melleVex-public"));
            var info = new FirmwareInfo("upTEMP", "1.2.4", "http://127.0.0.1:8765/upTEMP_1.2.4.zip");
            // Deleting a copy from an earlier run makes IsDownloaded reflect this download.
            if (File.Exists(info.FileName))
                File.Delete(info.FileName);

            await info.Downlaod(CancellationToken.None);

            Assert.True(info.IsDownloaded);
            Assert.StartsWith(Path.Combine(Environment.GetEnvironmentVariable("PUBLIC"), "Downloads"), Path.GetFullPath(info.FileName).Replace('\\', '/'));
            var bytes = File.ReadAllBytes(info.FileName);
            // A .dfu file ends with "UFD", a length byte and a 4-byte CRC, so "UFD" starts 8 bytes
            // before the end.
            Assert.Equal("UFD", new string(bytes.Skip(bytes.Length - 8).Take(3).Select(b => (char)b).ToArray()));
        }

        [Fact]
        public void GroupTaskFiresForAddedItemsAndHoldsThemWhilePaused()
        {
            var fired = new SemaphoreSlim(0);
            var task = new GroupTask<int>(20);
            task.Task += (s, e) => fired.Release();

            // A new GroupTask does not fire until Resume, so nothing may arrive within 200 ms.
            task.Add(1);
            Assert.False(fired.Wait(200));
            task.Resume();
            Assert.True(fired.Wait(2000));

            task.Pause();
            task.Add(2);
            Assert.False(fired.Wait(200));
            task.Resume();
            Assert.True(fired.Wait(2000));
            // One item fires once per resume; a second firing would show up here.
            Assert.False(fired.Wait(200));
        }

        [Fact]
        public void GUIConfigurationIsSavedAndReadBackWithDefaultsForAnUnknownSerial()
        {
            // The GUID folder does not exist yet, so the manager must create it when saving.
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + "/gui.xml");
            var manager = new GUIConfigurationManager(file);
            var unknown = manager["NEW"];
            // An unknown serial yields the defaults: 10 seconds, Seconds, chart mode on.
            Assert.Equal((TimeSpan.FromSeconds(10), MeasurementUnit.Seconds, true), (unknown.MainChartDisplayDuration, unknown.CurrentUnit, unknown.IsChartDisplayMode));

            manager["M1"] = new GUIConfiguration { SerialNumber = "M1", MainChartDisplayDuration = TimeSpan.FromMinutes(3), CurrentUnit = MeasurementUnit.Hours, IsChartDisplayMode = false };
            manager.Save();

            // A new manager over the same file reads back what Save wrote, not values kept in
            // memory.
            var read = new GUIConfigurationManager(file)["M1"];
            Assert.Equal((TimeSpan.FromMinutes(3), MeasurementUnit.Hours, false), (read.MainChartDisplayDuration, read.CurrentUnit, read.IsChartDisplayMode));
        }

        private class Form : ValidationBindableBase
        {
            private int _count;
            public int Count { get => _count; set => SetProperty(ref _count, value); }
            /// <summary>
            /// The test expects the base class to use this method for Count; null means valid.
            /// </summary>
            private string CountValidation() => _count < 0 ? "negative" : null;
        }

        [Fact]
        public void ValidationKeepsAndClearsAPropertysError()
        {
            var form = new Form { Count = -1 };
            Assert.Equal("negative", form[nameof(Form.Count)]);
            form.Count = 2;
            Assert.Null(form[nameof(Form.Count)]);
            // Error is an empty string, not null, once no property has an error.
            Assert.Equal("", form.Error);
        }
    }
}
