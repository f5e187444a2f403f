// Stand-in for NAudio's AudioFileReader (NAudio.dll, not restorable here), written from Lanraro's
// calls: open a file by path, read it as 32-bit float samples, seek by CurrentTime, know its
// WaveFormat and Length (in bytes of those float samples), dispose it.
namespace NAudio.Wave;

using NAudio.Wave.SampleProviders;

public class AudioFileReader : WaveStream, ISampleProvider
{
    readonly WaveStream source;
    readonly SampleChannel samples;
    // Bytes per sample frame in the file and in the float output, to convert lengths and positions.
    readonly int sourceFrame, floatFrame;

    /// <summary>WAV and AIFF are read directly; anything else (MP3, M4A, ...) through Media Foundation.</summary>
    public AudioFileReader(string fileName)
    {
        string extension = Path.GetExtension(fileName).ToLowerInvariant();
        source = extension == ".wav" ? new WaveFileReader(fileName) : extension is ".aif" or ".aiff" ? new AiffFileReader(fileName) : new MediaFoundationReader(fileName);
        samples = new SampleChannel(source, false);
        sourceFrame = source.WaveFormat.BlockAlign;
        floatFrame = samples.WaveFormat.BlockAlign;
    }

    public override WaveFormat WaveFormat => samples.WaveFormat;
    public override long Length => source.Length / sourceFrame * floatFrame;
    public override long Position { get => source.Position / sourceFrame * floatFrame; set => source.Position = value / floatFrame * sourceFrame; }

    public int Read(float[] buffer, int offset, int count) => samples.Read(buffer, offset, count);

    public override int Read(byte[] buffer, int offset, int count)
    {
        var wave = new WaveBuffer(buffer);
        return Read(wave.FloatBuffer, offset / 4, count / 4) * 4;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) source.Dispose();
        base.Dispose(disposing);
    }
}
