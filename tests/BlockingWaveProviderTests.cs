/*
 * Tests two audio helpers: a byte queue that one thread fills while another reads, and a sample
 * pass-through that reports each frame to a callback. The queue tests check ordering across chunk
 * and read boundaries, that Read waits for data from another thread, and that Complete lets queued
 * bytes drain before reads end. The visualizer tests check that samples come through unchanged,
 * and what left and right values the callback gets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using NAudio.Wave;
using Xunit;
using 錄音程式2;

namespace Tests
{
    public class BlockingWaveProviderTests
    {
        static BlockingWaveProvider NewProvider() => new BlockingWaveProvider(new WaveFormat(44100, 2));

        [Fact]
        public void ChunksAreReadBackInOrderAcrossReadBoundaries()
        {
            var provider = NewProvider();
            byte[] source = { 0, 1, 2, 3, 4, 5, 6, 7, 8 };
            // Adds bytes 1 to 3, then 4 to 8, as two separate chunks.
            provider.AddData(source, 1, 3);
            provider.AddData(source, 4, 5);
            // The provider keeps its own copy, so the caller may reuse its buffer.
            source[1] = 99;

            byte[] buffer = new byte[6];
            // This read fills buffer positions 1 to 4, running past the end of the first chunk
            // into the second, so positions 0 and 5 stay zero.
            Assert.Equal(4, provider.Read(buffer, 1, 4));
            Assert.Equal(new byte[] { 0, 1, 2, 3, 4, 0 }, buffer);
            Assert.Equal(2, provider.Read(buffer, 0, 2));
            Assert.Equal(new byte[] { 5, 6 }, buffer[..2]);
            Assert.Equal(2, provider.Read(buffer, 0, 2));
            Assert.Equal(new byte[] { 7, 8 }, buffer[..2]);
        }

        [Fact]
        public async Task ReadWaitsForDataAddedByAnotherThread()
        {
            var provider = NewProvider();
            byte[] buffer = new byte[4];
            Task<int> read = Task.Run(() => provider.Read(buffer, 0, 4));
            // Gives the reader time to start, so a Read that returned without data would already
            // show as completed here.
            await Task.Delay(300);
            Assert.False(read.IsCompleted);

            provider.AddData(new byte[] { 1, 2, 3, 4 }, 0, 4);
            // WaitAsync bounds the wait, so a reader that never wakes fails the test instead of
            // hanging it.
            Assert.Equal(4, await read.WaitAsync(TimeSpan.FromSeconds(5)));
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, buffer);
        }

        [Fact]
        public void CompleteLetsTheRestBeReadThenEndsAndDropsLaterData()
        {
            var provider = NewProvider();
            provider.AddData(new byte[] { 1, 2, 3 }, 0, 3);
            provider.Complete();
            provider.AddData(new byte[] { 9, 9 }, 0, 2);

            byte[] buffer = new byte[10];
            Assert.Equal(3, provider.Read(buffer, 0, 10));
            Assert.Equal(new byte[] { 1, 2, 3 }, buffer[..3]);
            // Once the queued bytes are gone, a read returns 0 rather than waiting, and the two
            // bytes added after Complete never appear.
            Assert.Equal(0, provider.Read(buffer, 0, 10));
        }
    }

    public class VisualizerSampleProviderTests
    {
        static List<(float, float)> Play(float[] samples, int channels, float[] buffer, int offset)
        {
            // Each float becomes 4 raw bytes, read back as an IEEE float stream.
            byte[] bytes = new byte[samples.Length * 4];
            Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
            var source = new RawSourceWaveStream(new MemoryStream(bytes), WaveFormat.CreateIeeeFloatWaveFormat(44100, channels));
            var calls = new List<(float, float)>();
            var visualizer = new VisualizerSampleProvider(source.ToSampleProvider(), (l, r) => calls.Add((l, r)));
            Assert.Equal(samples.Length, visualizer.Read(buffer, offset, samples.Length));
            Assert.Equal(samples, buffer[offset..(offset + samples.Length)]);
            return calls;
        }

        [Fact]
        public void StereoPassesThroughWithOneCallbackPerFrame()
        {
            // Offset 2 in a 6-float buffer checks that samples land at the offset, not at 0.
            var calls = Play(new[] { 0.1f, -0.2f, 0.3f, -0.4f }, 2, new float[6], 2);
            Assert.Equal(new[] { (0.1f, -0.2f), (0.3f, -0.4f) }, calls);
        }

        [Fact]
        public void MonoReportsEachSampleOnBothSides()
        {
            var calls = Play(new[] { 0.5f, -0.25f }, 1, new float[2], 0);
            Assert.Equal(new[] { (0.5f, 0.5f), (-0.25f, -0.25f) }, calls);
        }
    }
}
