/* Stand-in for Unity's audio and its UnityWebRequest audio loading, written for this project: a
   source's time runs with the frames, and a loaded file gives a clip of its real length (.wav from
   its header, .ogg through NVorbis, .mp3 through NLayer). No sound is made. */
using System;
using System.IO;
using System.Text;
using NLayer;
using NVorbis;

namespace UnityEngine
{
    /// <summary>
    /// Unity's AudioType has more members, with other numeric values; this enum keeps only the
    /// types the loader here decodes.
    /// </summary>
    public enum AudioType { UNKNOWN, MPEG, OGGVORBIS, WAV }

    public sealed class AudioClip : Object
    {
        public float length { get; }

        internal AudioClip(string name, float length)
        {
            this.name = name;
            this.length = length;
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new(name, (float)lengthSamples / frequency);

        // The stand-in holds no sample data, so there is nothing to free.
        public bool UnloadAudioData() => true;
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        /// <summary>
        /// Unity clamps an AudioSource's volume to the range 0..1; this field keeps any value set.
        /// </summary>
        public float volume = 1f;
        public bool mute, loop, playOnAwake = true, ignoreListenerPause, bypassReverbZones;
        public float spatialBlend;
        public int priority = 128;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public float time;
        private bool _playing, _paused;

        public bool isPlaying => _playing && !_paused && clip != null;

        public void Play()
        {
            _playing = clip != null;
            _paused = false;
        }

        public void Stop()
        {
            _playing = _paused = false;
            time = 0f;
        }

        public void Pause() => _paused = _playing;
        public void UnPause() => _paused = false;

        internal void Advance(float dt)
        {
            if (!isPlaying) return;
            time += dt;
            if (time < clip.length) return;
            if (loop) time %= clip.length;
            else Stop();
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Networking
{
    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new() { url = uri, downloadHandler = new DownloadHandlerAudioClip(audioType) };
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public string url;
        public DownloadHandler downloadHandler;
        public Result result { get; private set; }
        public string error { get; private set; }

        // The file is read and decoded at once; the operation is done when this returns.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                ((DownloadHandlerAudioClip)downloadHandler).Decode(new Uri(url).LocalPath);
                result = Result.Success;
            }
            catch (Exception e)
            {
                result = e is IOException ? Result.ConnectionError : Result.DataProcessingError;
                error = e.Message;
            }
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        /// <summary>
        /// Unity's Dispose frees the request's native resources; this stub holds none, so the body
        /// is empty.
        /// </summary>
        public void Dispose() { }
    }

    public class DownloadHandler { }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        private readonly AudioType _type;
        private AudioClip _clip;
        /// <summary>
        /// Nothing in this stub reads these; in Unity they decide whether a loaded clip stays
        /// compressed in memory and whether it is streamed.
        /// </summary>
        public bool compressed, streamAudio;

        internal DownloadHandlerAudioClip(AudioType type) { _type = type; }

        public static AudioClip GetContent(UnityWebRequest www) => ((DownloadHandlerAudioClip)www.downloadHandler)._clip;

        internal void Decode(string path)
        {
            double seconds;
            var buffer = new float[4096];
            switch (_type)
            {
                case AudioType.WAV:
                    seconds = WavSeconds(path);
                    break;
                case AudioType.OGGVORBIS:
                    using (var ogg = new VorbisReader(path))
                    {
                        if (ogg.ReadSamples(buffer, 0, buffer.Length) <= 0) throw new InvalidDataException("No Vorbis audio in the file");
                        seconds = ogg.TotalTime.TotalSeconds;
                    }
                    break;
                case AudioType.MPEG:
                    using (var mp3 = new MpegFile(path))
                    {
                        if (mp3.ReadSamples(buffer, 0, buffer.Length) <= 0) throw new InvalidDataException("No MPEG audio frames in the file");
                        seconds = mp3.Duration.TotalSeconds;
                    }
                    break;
                default:
                    throw new NotSupportedException("Unknown audio type");
            }
            _clip = new AudioClip(Path.GetFileNameWithoutExtension(path), (float)seconds);
        }

        private static double WavSeconds(string path)
        {
            using var r = new BinaryReader(File.OpenRead(path));
            string Id() => Encoding.ASCII.GetString(r.ReadBytes(4));
            if (Id() != "RIFF") throw new InvalidDataException("Not a RIFF file");
            r.ReadInt32();
            if (Id() != "WAVE") throw new InvalidDataException("Not a WAVE file");
            int byteRate = 0;
            while (r.BaseStream.Length - r.BaseStream.Position >= 8)
            {
                string id = Id();
                long size = r.ReadUInt32();
                if (id == "data")
                {
                    if (byteRate <= 0) throw new InvalidDataException("WAVE data before its format");
                    return Math.Min(size, r.BaseStream.Length - r.BaseStream.Position) / (double)byteRate;
                }
                if (id == "fmt ")
                {
                    r.ReadBytes(8);
                    byteRate = r.ReadInt32();
                    size -= 12;
                }
                r.BaseStream.Seek(size + (size & 1), SeekOrigin.Current);
            }
            throw new InvalidDataException("No WAVE data");
        }
    }
}
