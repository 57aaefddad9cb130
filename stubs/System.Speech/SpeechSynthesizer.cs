// Stand-in for System.Speech (System.Speech.Synthesis): SpeechSynthesizer hands the text to espeak-ng
// (or espeak) found on the PATH; the installed voices are espeak's, one per culture asked for
// (zh-CN speaks with the "cmn" voice). Without espeak there is no voice and speaking throws
// InvalidOperationException, as the real synthesizer does without an audio device.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace System.Speech.Synthesis
{
    public class VoiceInfo
    {
        internal VoiceInfo(string name, CultureInfo culture)
        {
            Name = name;
            Culture = culture;
        }

        public string Name { get; }

        public CultureInfo Culture { get; }
    }

    public class InstalledVoice
    {
        internal InstalledVoice(VoiceInfo voiceInfo)
        {
            VoiceInfo = voiceInfo;
        }

        public VoiceInfo VoiceInfo { get; }

        public bool Enabled { get; set; } = true;
    }

    public class Prompt
    {
        internal Prompt(string text)
        {
            Text = text;
        }

        internal string Text { get; }

        public bool IsCompleted { get; internal set; }
    }

    public sealed class SpeechSynthesizer : IDisposable
    {
        private static readonly string Program = FindProgram();
        private string _voice;

        /// <summary>
        /// Unlike System.Speech, which throws ArgumentOutOfRangeException for a Rate outside -10 to
        /// 10 or a Volume outside 0 to 100, this stub takes any value, and Start clamps the espeak
        /// amplitude to 0-200.
        /// </summary>
        public int Rate { get; set; }

        public int Volume { get; set; } = 100;

        public ReadOnlyCollection<InstalledVoice> GetInstalledVoices()
        {
            // Lists only one voice, the one for the current culture, where System.Speech lists
            // every installed voice.
            return GetInstalledVoices(CultureInfo.CurrentCulture);
        }

        public ReadOnlyCollection<InstalledVoice> GetInstalledVoices(CultureInfo culture)
        {
            var voices = new List<InstalledVoice>();
            if (Program != null)
                voices.Add(new InstalledVoice(new VoiceInfo(EspeakVoice(culture), culture)));
            return voices.AsReadOnly();
        }

        public void SelectVoice(string name)
        {
            // Any name is kept and handed to espeak, whereas System.Speech throws
            // ArgumentException when no installed voice matches.
            _voice = name;
        }

        public void Speak(string textToSpeak)
        {
            using (var process = Start(textToSpeak))
                process.WaitForExit();
        }

        public Prompt SpeakAsync(string textToSpeak)
        {
            var prompt = new Prompt(textToSpeak);
            var process = Start(textToSpeak);
            process.EnableRaisingEvents = true;
            process.Exited += (s, e) =>
            {
                prompt.IsCompleted = true;
                process.Dispose();
            };
            return prompt;
        }

        public void Dispose()
        {
        }

        private Process Start(string text)
        {
            if (Program == null)
                throw new InvalidOperationException("No voice is installed (espeak-ng or espeak is not on the PATH).");
            var info = new ProcessStartInfo(Program)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                CreateNoWindow = true,
                Arguments = $"-v {_voice ?? EspeakVoice(CultureInfo.CurrentCulture)} -a {Math.Max(0, Math.Min(200, Volume * 2))} -s {175 + Rate * 15} --stdin",
            };
            var process = Process.Start(info);
            // UTF-8 without a byte-order mark, whatever the process locale (under LC_ALL=C the writer's encoding loses CJK text).
            var bytes = new System.Text.UTF8Encoding(false).GetBytes(text ?? string.Empty);
            process.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
            process.StandardInput.Close();
            return process;
        }

        private static string EspeakVoice(CultureInfo culture)
        {
            if (culture == null || string.IsNullOrEmpty(culture.Name))
                return "en";
            return culture.TwoLetterISOLanguageName == "zh" ? "cmn" : culture.TwoLetterISOLanguageName;
        }

        private static string FindProgram()
        {
            var paths = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator);
            return new[] { "espeak-ng", "espeak" }
                .SelectMany(name => paths.Select(p => Path.Combine(p, name)))
                .FirstOrDefault(File.Exists);
        }
    }
}
