// Stand-in for Windows' speech synthesizer (System.Speech), which Mono does not have.
// Only what TextToSpeech calls, under the framework's signatures; the speech is handed on to espeak-ng.
// Where the environment variable SPEECH_WAVE_FILE is set, the default audio device is that WAV file.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;

namespace System.Speech.Synthesis
{
	public class VoiceInfo
	{
		internal VoiceInfo(string name)
		{
			Name = name;
		}

		public string Name { get; private set; }
	}

	public class InstalledVoice
	{
		internal InstalledVoice(VoiceInfo voiceInfo)
		{
			VoiceInfo = voiceInfo;
		}

		public VoiceInfo VoiceInfo { get; private set; }
	}

	public class Prompt
	{
	}

	public class SpeakCompletedEventArgs : EventArgs
	{
		internal SpeakCompletedEventArgs()
		{
		}
	}

	public sealed class SpeechSynthesizer : IDisposable
	{
		private string voice;
		private string waveFile;
		private ReadOnlyCollection<InstalledVoice> installedVoices;

		public event EventHandler<SpeakCompletedEventArgs> SpeakCompleted;

		/// <summary>
		/// Any value is accepted here, while System.Speech throws ArgumentOutOfRangeException
		/// outside 0 to 100 for Volume and outside -10 to 10 for Rate.
		/// </summary>
		public int Volume { get; set; } = 100;

		public int Rate { get; set; }

		public ReadOnlyCollection<InstalledVoice> GetInstalledVoices()
		{
			if (installedVoices != null)
			{
				return installedVoices;
			}
			// espeak-ng --voices: "Pty Language Age/Gender VoiceName File Other Languages", the most preferred first
			var voices = new List<Tuple<int, string>>();
			Process p = Start("--voices", false);
			p.StandardOutput.ReadLine();
			string line;
			while ((line = p.StandardOutput.ReadLine()) != null)
			{
				string[] columns = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				if (columns.Length >= 2)
				{
					voices.Add(Tuple.Create(int.Parse(columns[0]), columns[1]));
				}
			}
			p.WaitForExit();
			installedVoices = voices.OrderBy(v => v.Item1).Select(v => new InstalledVoice(new VoiceInfo(v.Item2))).ToList().AsReadOnly();
			return installedVoices;
		}

		public void SelectVoice(string name)
		{
			if (!GetInstalledVoices().Any(v => v.VoiceInfo.Name == name))
			{
				throw new ArgumentException("Cannot set voice. No matching voice is installed or the voice was disabled.");
			}
			voice = name;
		}

		public void SetOutputToDefaultAudioDevice()
		{
			waveFile = Environment.GetEnvironmentVariable("SPEECH_WAVE_FILE");
		}

		public void Speak(string textToSpeak)
		{
			Say(textToSpeak).WaitForExit();
		}

		public Prompt SpeakAsync(string textToSpeak)
		{
			Process p = Say(textToSpeak);
			p.EnableRaisingEvents = true;
			p.Exited += (sender, e) => SpeakCompleted?.Invoke(this, new SpeakCompletedEventArgs());
			// The returned Prompt carries nothing, and SpeakCompleted's arguments have no Prompt,
			// whereas in System.Speech both identify the queued text.
			return new Prompt();
		}

		public void Dispose()
		{
			installedVoices = null;
		}

		private Process Say(string text)
		{
			// amplitude 0-200 (Volume 0-100), speed in words a minute around 175 (Rate -10...10)
			string arguments = "-a " + (Volume * 2) + " -s " + (175 + Rate * 10);
			if (voice != null)
			{
				arguments += " -v \"" + voice + "\"";
			}
			if (!string.IsNullOrEmpty(waveFile))
			{
				arguments += " -w \"" + waveFile + "\"";
			}
			Process p = Start(arguments, true);
			p.StandardInput.Write(text);
			p.StandardInput.Close();
			return p;
		}

		private static Process Start(string arguments, bool withInput)
		{
			var psi = new ProcessStartInfo("espeak-ng", arguments)
			{
				UseShellExecute = false,
				RedirectStandardInput = withInput,
				RedirectStandardOutput = !withInput
			};
			return Process.Start(psi);
		}
	}
}
