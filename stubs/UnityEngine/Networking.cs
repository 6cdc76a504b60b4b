// Stand-in for the Unity engine's web requests, which can't be had here: an audio clip request really
// decodes the file its URI names, WAV through NAudio.Core, Ogg Vorbis through NVorbis and MP3 through
// NLayer. A request completes at the next frame step, never inside SendWebRequest.
using System;
using System.Collections.Generic;
using NAudio.Wave;

namespace UnityEngine
{
    public class AsyncOperation
    {
        /// <summary>
        /// A handler added after the request has completed is never called here, whereas Unity
        /// calls it at once.
        /// </summary>
        public event Action<AsyncOperation> completed;
        internal void Complete() => completed?.Invoke(this);
    }
}

namespace UnityEngine.Networking
{
    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(Uri uri, AudioType audioType) => new UnityWebRequest(uri, audioType);
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.content;
    }

    public sealed class UnityWebRequest : IDisposable
    {
        static readonly List<UnityWebRequest> Sent = new List<UnityWebRequest>();
        readonly Uri uri;
        readonly AudioType type;
        readonly AsyncOperation operation = new AsyncOperation();
        internal AudioClip content;
        public string error { get; private set; }

        internal UnityWebRequest(Uri uri, AudioType type) { this.uri = uri; this.type = type; }

        public AsyncOperation SendWebRequest()
        {
            Sent.Add(this);
            return operation;
        }

        /// <summary>
        /// Dispose does nothing here, whereas Unity's frees the request's native memory.
        /// </summary>
        public void Dispose() { }

        internal static void CompleteSent()
        {
            UnityWebRequest[] sent = Sent.ToArray();
            Sent.Clear();
            foreach (UnityWebRequest request in sent)
            {
                try { request.content = Decode(request.uri.LocalPath, request.type); }
                catch (Exception e) { request.error = e.Message; }
                request.operation.Complete();
            }
        }

        static AudioClip Decode(string path, AudioType type)
        {
            int channels, frequency;
            Func<float[], int, int, int> read;
            IDisposable file;
            if (type == AudioType.OGGVORBIS)
            {
                var vorbis = new NVorbis.VorbisReader(path);
                (file, channels, frequency, read) = (vorbis, vorbis.Channels, vorbis.SampleRate, vorbis.ReadSamples);
            }
            else if (type == AudioType.MPEG)
            {
                var mpeg = new NLayer.MpegFile(path);
                (file, channels, frequency, read) = (mpeg, mpeg.Channels, mpeg.SampleRate, mpeg.ReadSamples);
            }
            else
            {
                var wave = new WaveFileReader(path);
                // An extensible header (as for 24- or 32-bit files) is read by the plain format it stands
                // for: its sub-format's tag, 3 for float, else integer PCM.
                WaveFormat format = wave.WaveFormat;
                WaveStream pcm = format is WaveFormatExtraData extra && format.Encoding == WaveFormatEncoding.Extensible
                    ? new RawSourceWaveStream(wave, BitConverter.ToUInt16(extra.ExtraData, 6) == 3
                        ? WaveFormat.CreateIeeeFloatWaveFormat(format.SampleRate, format.Channels)
                        : new WaveFormat(format.SampleRate, format.BitsPerSample, format.Channels)) : wave;
                (file, channels, frequency, read) = (wave, wave.WaveFormat.Channels, wave.WaveFormat.SampleRate, pcm.ToSampleProvider().Read);
            }
            using (file)
            {
                List<float> samples = new List<float>();
                float[] buffer = new float[4096 * channels];
                for (int n; (n = read(buffer, 0, buffer.Length)) > 0;) samples.AddRange(new ArraySegment<float>(buffer, 0, n));
                AudioClip clip = AudioClip.Create(System.IO.Path.GetFileNameWithoutExtension(path), samples.Count / channels, channels, frequency, false);
                clip.SetData(samples.ToArray(), 0);
                return clip;
            }
        }
    }
}
