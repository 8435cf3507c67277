using System;
using System.Collections.Concurrent;
using System.Threading;
using NAudio.Wave;

namespace 錄音程式2
{
    /// <summary>
    /// A thread-safe, blocking wave provider that allows continuous writing from one thread
    /// and continuous reading from another.
    /// </summary>
    public class BlockingWaveProvider : IWaveProvider
    {
        private readonly ConcurrentQueue<byte[]> _buffers = new ConcurrentQueue<byte[]>();
        private readonly WaveFormat _waveFormat;
        /// <summary>
        /// Auto-reset: each Set releases at most one wait, and the loop always re-checks the queue
        /// rather than trusting a single signal.
        /// </summary>
        private readonly AutoResetEvent _dataAvailableEvent = new AutoResetEvent(false);
        private bool _completed = false;

        private byte[]? _currentBuffer = null;
        private int _currentOffset = 0;

        public BlockingWaveProvider(WaveFormat format)
        {
            _waveFormat = format;
        }

        public WaveFormat WaveFormat => _waveFormat;

        /// <summary>
        /// Enqueues a block of audio bytes for reading.
        /// </summary>
        public void AddData(byte[] buffer, int offset, int count)
        {
            // Data arriving after Complete is dropped, so the reader can reach the end.
            if (_completed) return;
            
            // A private copy is queued because the caller may reuse its buffer after this returns;
            // the reader may not reach this chunk until later.
            byte[] copy = new byte[count];
            Buffer.BlockCopy(buffer, offset, copy, 0, count);
            _buffers.Enqueue(copy);
            _dataAvailableEvent.Set(); // Signal the reader thread that data is here
        }

        /// <summary>
        /// Marks the stream as complete, causing the reader to gracefully finish and return 0 bytes.
        /// </summary>
        public void Complete()
        {
            _completed = true;
            _dataAvailableEvent.Set(); // Wake up the reader thread so it can finish and terminate gracefully
        }

        /// <summary>
        /// Blocks until requested bytes are read or the provider is completed.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            int bytesRead = 0;
            while (bytesRead < count)
            {
                if (_currentBuffer != null)
                {
                    // Copies only what is left in the current chunk or what the caller still
                    // needs, so one chunk can span several reads; a 4096-byte chunk read with
                    // count 1000 is used across five calls.
                    int toCopy = Math.Min(_currentBuffer.Length - _currentOffset, count - bytesRead);
                    Buffer.BlockCopy(_currentBuffer, _currentOffset, buffer, offset + bytesRead, toCopy);
                    _currentOffset += toCopy;
                    bytesRead += toCopy;

                    if (_currentOffset >= _currentBuffer.Length)
                    {
                        _currentBuffer = null;
                    }
                }
                else
                {
                    if (_buffers.TryDequeue(out byte[]? dequeued))
                    {
                        _currentBuffer = dequeued;
                        _currentOffset = 0;
                    }
                    else
                    {
                        // All queued audio consumed
                        if (_completed) break;
                        
                        // Wait up to 100ms for new data to arrive, preventing endless spinning loops
                        _dataAvailableEvent.WaitOne(100);
                        // The wait can end by timeout as well as by signal, so completion is
                        // re-checked against the queue; otherwise the loop repeats and keeps
                        // waiting in 100ms steps.
                        if (_buffers.IsEmpty && _completed)
                        {
                            break; // Double-check to prevent reading stale queue race
                        }
                    }
                }
            }

            // Fewer than count bytes only after completion; 0 tells the consumer the stream has
            // ended.
            return bytesRead;
        }
    }

    /// <summary>
    /// Intercepts audio samples and passes each frame to a callback for live feedback.
    /// </summary>
    public class VisualizerSampleProvider : ISampleProvider
    {
        private readonly ISampleProvider _source;
        private readonly Action<float, float> _onSample;

        public VisualizerSampleProvider(ISampleProvider source, Action<float, float> onSample)
        {
            _source = source;
            _onSample = onSample;
        }

        public WaveFormat WaveFormat => _source.WaveFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            int read = _source.Read(buffer, offset, count);
            // Steps one frame at a time, so a stereo buffer of 8 floats gives 4 callbacks.
            for (int i = 0; i < read; i += WaveFormat.Channels)
            {
                float left = buffer[offset + i];
                // Mono input reports the same value for both sides.
                float right = WaveFormat.Channels > 1 ? buffer[offset + i + 1] : left;
                _onSample(left, right);
            }
            return read;
        }
    }
}
