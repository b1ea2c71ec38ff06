/*
 * Decodes ALAC frames into interleaved little-endian 16-bit PCM. Decode reads the frame header
 * through a bit reader (ReadBits, ReadBit, UnreadBits) over _inputBuffer. For each channel it then
 * runs EntropyRiceDecode to get prediction residuals and PredictorDecompressFirAdapt to rebuild
 * the samples in place, and a channel pair is finally unmixed into left and right. The Rice
 * parameters come from the constructor defaults or from SetConfig, and must be set before the
 * frames they apply to. The working buffers and the reader position are instance state reused by
 * every call, so one instance decodes one frame at a time.
 */
using System;
using System.Linq;
using System.Numerics;

namespace PelmeRen.Media.Codecs
{
    public class AlacDecoder
    {
        /// <summary>
        /// Size of every working buffer; FrameFits rejects any frame whose sample count exceeds it.
        /// </summary>
        private const int BufferSize = 16384;
        /// <summary>
        /// Number of leading one bits after which EntropyDecodeValue stops counting and reads the
        /// value as a raw escape.
        /// </summary>
        private const int RiceThreshold = 8;

        private readonly int _numChannels;
        private readonly int _sampleSize;
        private readonly int _bytesPerSample;
        private int _maxSamplesPerFrame;

        public int SampleRate { get; }
        public int Channels => _numChannels;
        public int BitsPerSample => _sampleSize;
        public int SamplesPerFrame => _maxSamplesPerFrame;

        /// <summary>
        /// Rice defaults used until SetConfig replaces them; Decode passes the history multiplier
        /// divided by four, times each frame's prefix multiplier.
        /// </summary>
        private int _riceHistoryMult = 40;
        private int _riceInitialHistory = 10;
        private int _riceKModifier = 14;

        /// <summary>
        /// Residual buffers filled by EntropyRiceDecode; PredictorDecompressFirAdapt overwrites
        /// them with samples and returns the same array.
        /// </summary>
        private readonly int[] _predictorErrorBufferA = new int[BufferSize];
        private readonly int[] _predictorErrorBufferB = new int[BufferSize];
        /// <summary>
        /// Not readonly because Decode may point these at the residual buffers returned by
        /// PredictorDecompressFirAdapt, after which the two fields share one array.
        /// </summary>
        private int[] _outputSamplesBufferA = new int[BufferSize];
        private int[] _outputSamplesBufferB = new int[BufferSize];
        private readonly int[] _uncompressedBytesBufferA = new int[BufferSize];
        private readonly int[] _uncompressedBytesBufferB = new int[BufferSize];
        /// <summary>
        /// Coefficient tables for the single channel and the two paired channels; a frame holds at
        /// most 31 coefficients (a 5-bit count), and the adaptive predictor changes them in place
        /// while decoding.
        /// </summary>
        private readonly int[] _predictorCoefTable = new int[1024];
        private readonly int[] _predictorCoefTableA = new int[1024];
        private readonly int[] _predictorCoefTableB = new int[1024];

        /// <summary>
        /// Bit reader state: _ibIdx is the byte position and _bitAccumulator the bit offset within
        /// that byte, 0 to 7, counted from the most significant bit.
        /// </summary>
        private byte[] _inputBuffer = Array.Empty<byte>();
        private int _ibIdx;
        private int _bitAccumulator;

        public AlacDecoder(int sampleRate = 44100, int channels = 2, int sampleSize = 16, int samplesPerFrame = 352)
        {
            SampleRate = sampleRate;
            _numChannels = channels;
            _sampleSize = sampleSize;
            _maxSamplesPerFrame = samplesPerFrame;
            _bytesPerSample = (sampleSize / 8) * channels;
        }

        /// <summary>
        /// Replaces the frame length and the Rice parameters for all later frames; the frame length
        /// is the default used when a frame header carries no sample count.
        /// </summary>
        public void SetConfig(int samplesPerFrame, int historyMult, int initialHistory, int kModifier)
        {
            _maxSamplesPerFrame = samplesPerFrame;
            _riceHistoryMult = historyMult;
            _riceInitialHistory = initialHistory;
            _riceKModifier = kModifier;
        }

        /// <summary>
        /// Returns the number of PCM bytes written to outPcm, or 0 when the input is null or under
        /// 4 bytes, the element type is neither 0 nor 1, or the frame would not fit the buffers.
        /// </summary>
        public int Decode(byte[] inBuffer, byte[] outPcm)
        {
            if (inBuffer == null || inBuffer.Length < 4) return 0;
            _inputBuffer = inBuffer;
            _ibIdx = 0;
            _bitAccumulator = 0;

            // Element type 0 is decoded as one channel, type 1 as a channel pair.
            int elementType = ReadBits(3);
            int actualSamplesPerFrame = _maxSamplesPerFrame;

            if (elementType == 0)
            {
                // Skips 16 header bits, then reads a flag for an explicit sample count, the number
                // of low bytes stored verbatim per sample, and a flag for an uncompressed frame.
                ReadBits(4); ReadBits(12);
                int hasSize = ReadBits(1);
                int uncompressedBytes = ReadBits(2);
                int isNotCompressed = ReadBits(1);
                if (hasSize != 0) actualSamplesPerFrame = ReadBits(32);
                // With two output channels the mono samples are written twice, so 4 bytes per
                // sample are checked.
                if (!FrameFits(actualSamplesPerFrame, _numChannels == 2 ? 4 : 2, outPcm)) return 0;

                // Rice decoding and prediction work on the sample width less the verbatim bytes;
                // for example, 16-bit samples with one verbatim byte decode as 8 bits.
                int readSampleSize = _sampleSize - (uncompressedBytes * 8);
                
                if (isNotCompressed == 0)
                {
                    // The two mixing bytes have no meaning for a single channel and are skipped.
                    ReadBits(8); ReadBits(8);
                    int predictionType = ReadBits(4);
                    int predictionQuantization = ReadBits(4);
                    int ricePrefixMult = ReadBits(3);
                    int predictorCoefNum = ReadBits(5);

                    for (int i = 0; i < predictorCoefNum; i++)
                    {
                        int val = ReadBits(16);
                        if (val > 32767) val -= 65536;
                        _predictorCoefTable[i] = val;
                    }

                    if (uncompressedBytes != 0)
                        for (int i = 0; i < actualSamplesPerFrame; i++) _uncompressedBytesBufferA[i] = ReadBits(uncompressedBytes * 8);

                    // The Rice history multiplier for the frame is ricePrefixMult times a quarter
                    // of _riceHistoryMult; with the default 40 and a prefix multiplier of 4 that
                    // gives 40. The mask passed last limits only the zero-run lengths.
                    EntropyRiceDecode(_predictorErrorBufferA, actualSamplesPerFrame, readSampleSize, _riceInitialHistory, _riceKModifier, ricePrefixMult * (_riceHistoryMult / 4), (1 << _riceKModifier) - 1);

                    if (predictionType == 0)
                        _outputSamplesBufferA = PredictorDecompressFirAdapt(_predictorErrorBufferA, actualSamplesPerFrame, readSampleSize, _predictorCoefTable, predictorCoefNum, predictionQuantization);
                }
                else
                {
                    for (int i = 0; i < actualSamplesPerFrame; i++)
                    {
                        // Uncompressed frames hold full-width samples; the shift pair sign-extends
                        // them, so with 16 bits, 0xFFFF becomes -1.
                        int value = ReadBits(_sampleSize);
                        int shift = 32 - _sampleSize;
                        value = (value << shift) >> shift;
                        _outputSamplesBufferA[i] = value;
                    }
                }

                int outOffset = 0;
                // Each sample is written as its low 16 bits, little-endian; when two channels are
                // configured, the same value fills both.
                for (int i = 0; i < actualSamplesPerFrame; i++)
                {
                    short l = (short)_outputSamplesBufferA[i];
                    outPcm[outOffset++] = (byte)(l & 0xFF);
                    outPcm[outOffset++] = (byte)((l >> 8) & 0xFF);
                    if (_numChannels == 2) { outPcm[outOffset++] = (byte)(l & 0xFF); outPcm[outOffset++] = (byte)((l >> 8) & 0xFF); }
                }
                return outOffset;
            }
            else if (elementType == 1)
            {
                ReadBits(4); ReadBits(12);
                int hasSize = ReadBits(1);
                int uncompressedBytes = ReadBits(2);
                int isNotCompressed = ReadBits(1);
                if (hasSize != 0) actualSamplesPerFrame = ReadBits(32);
                if (!FrameFits(actualSamplesPerFrame, 4, outPcm)) return 0;

                // The paired channels are read one bit wider than the sample width.
                int readSampleSize = _sampleSize - (uncompressedBytes * 8) + 1;
                int interlacingShift = 0;
                int interlacingLeftWeight = 0;

                if (isNotCompressed == 0)
                {
                    // Mixing shift and weight used below to recover left and right; a weight of 0
                    // means the channels are written out as stored.
                    interlacingShift = ReadBits(8);
                    interlacingLeftWeight = ReadBits(8);
                    // The prediction-type nibble is skipped; both paired channels always go
                    // through the adaptive FIR predictor.
                    ReadBits(4);

                    int predictionQuantization = ReadBits(4);
                    int ricePrefixMult = ReadBits(3);
                    int predictorCoefNum = ReadBits(5);
                    
                    for (int i = 0; i < predictorCoefNum; i++)
                    {
                        int val = ReadBits(16);
                        if (val > 32767) val -= 65536;
                        _predictorCoefTableA[i] = val;
                    }

                    ReadBits(4);
                    int predictionQuantizationB = ReadBits(4);
                    int ricePrefixMultB = ReadBits(3);
                    int predictorCoefNumB = ReadBits(5);

                    for (int i = 0; i < predictorCoefNumB; i++)
                    {
                        int val = ReadBits(16);
                        if (val > 32767) val -= 65536;
                        _predictorCoefTableB[i] = val;
                    }

                    if (uncompressedBytes != 0)
                    {
                        for (int i = 0; i < actualSamplesPerFrame; i++)
                        {
                            _uncompressedBytesBufferA[i] = ReadBits(uncompressedBytes * 8);
                            _uncompressedBytesBufferB[i] = ReadBits(uncompressedBytes * 8);
                        }
                    }

                    // Channel A is entropy-decoded and predicted before channel B, matching the
                    // order of their Rice data in the stream.
                    EntropyRiceDecode(_predictorErrorBufferA, actualSamplesPerFrame, readSampleSize, _riceInitialHistory, _riceKModifier, ricePrefixMult * (_riceHistoryMult / 4), (1 << _riceKModifier) - 1);
                    _outputSamplesBufferA = PredictorDecompressFirAdapt(_predictorErrorBufferA, actualSamplesPerFrame, readSampleSize, _predictorCoefTableA, predictorCoefNum, predictionQuantization);
                    EntropyRiceDecode(_predictorErrorBufferB, actualSamplesPerFrame, readSampleSize, _riceInitialHistory, _riceKModifier, ricePrefixMultB * (_riceHistoryMult / 4), (1 << _riceKModifier) - 1);
                    _outputSamplesBufferB = PredictorDecompressFirAdapt(_predictorErrorBufferB, actualSamplesPerFrame, readSampleSize, _predictorCoefTableB, predictorCoefNumB, predictionQuantizationB);
                }
                else
                {
                    for (int i = 0; i < actualSamplesPerFrame; i++)
                    {
                        int valA = ReadBits(_sampleSize);
                        int valB = ReadBits(_sampleSize);
                        int shift = 32 - _sampleSize;
                        _outputSamplesBufferA[i] = (valA << shift) >> shift;
                        _outputSamplesBufferB[i] = (valB << shift) >> shift;
                    }
                }

                int outOffset = 0;
                if (interlacingLeftWeight != 0)
                {
                    for (int i = 0; i < actualSamplesPerFrame; i++)
                    {
                        int leftVal = _outputSamplesBufferA[i];
                        int rightVal = _outputSamplesBufferB[i];
                        // For example, A = 100, B = 20, weight 1 and shift 1 give right = 100 - 10
                        // = 90 and left = 90 + 20 = 110.
                        int outRight = leftVal - ((rightVal * interlacingLeftWeight) >> interlacingShift);
                        short outL = (short)(outRight + rightVal);
                        short outR = (short)outRight;
                        outPcm[outOffset++] = (byte)(outL & 0xFF); outPcm[outOffset++] = (byte)((outL >> 8) & 0xFF);
                        outPcm[outOffset++] = (byte)(outR & 0xFF); outPcm[outOffset++] = (byte)((outR >> 8) & 0xFF);
                    }
                }
                else
                {
                    for (int i = 0; i < actualSamplesPerFrame; i++)
                    {
                        short outL = (short)_outputSamplesBufferA[i];
                        short outR = (short)_outputSamplesBufferB[i];
                        outPcm[outOffset++] = (byte)(outL & 0xFF); outPcm[outOffset++] = (byte)((outL >> 8) & 0xFF);
                        outPcm[outOffset++] = (byte)(outR & 0xFF); outPcm[outOffset++] = (byte)((outR >> 8) & 0xFF);
                    }
                }
                return outOffset;
            }
            return 0;
        }

        /// <summary>
        /// Checks the sample count against the working buffers and the caller's output array;
        /// negative counts, which a 32-bit header value with its top bit set produces, are rejected
        /// too.
        /// </summary>
        private static bool FrameFits(int samples, int bytesPerSample, byte[] outPcm)
        {
            return outPcm != null && samples >= 0 && samples <= BufferSize
                && (long)samples * bytesPerSample <= outPcm.Length;
        }

        /// <summary>
        /// Reads up to 16 bits MSB-first from a 24-bit window. Window bytes past the end read as
        /// zeros, so a frame's last bits are read; past the end it returns 0 and does not advance.
        /// </summary>
        private int ReadBits16(int bits)
        {
            if (_ibIdx >= _inputBuffer.Length) return 0;
            int b0 = _inputBuffer[_ibIdx] & 0xFF;
            int b1 = _ibIdx + 1 < _inputBuffer.Length ? _inputBuffer[_ibIdx + 1] & 0xFF : 0;
            int b2 = _ibIdx + 2 < _inputBuffer.Length ? _inputBuffer[_ibIdx + 2] & 0xFF : 0;
            // The three bytes form a 24-bit window; shifting left by the bit offset and masking
            // drops the bits already read, and the right shift keeps the next `bits` bits. With
            // offset 3 and 5 bits, the result is the low five bits of the current byte, and the
            // position moves to the start of the next byte.
            int result = (((b0 << 16) | (b1 << 8) | b2) << _bitAccumulator & 0x00FFFFFF) >> (24 - bits);
            int accumulated = _bitAccumulator + bits;
            _ibIdx += accumulated >> 3;
            _bitAccumulator = accumulated & 7;
            return result;
        }

        private int ReadBits(int bits)
        {
            // Wider reads are split into 16 bits and then the rest, most significant first; a
            // 32-bit read can produce a negative int.
            if (bits <= 16) return ReadBits16(bits);
            int extraBits = bits - 16;
            return (ReadBits16(16) << extraBits) | ReadBits16(extraBits);
        }

        private int ReadBit()
        {
            if (_ibIdx >= _inputBuffer.Length) return 0;
            // Takes the bit at the current offset, counted from the most significant bit, then
            // advances one bit.
            int bit = (((_inputBuffer[_ibIdx] & 0xFF) << _bitAccumulator) >> 7) & 1;
            _bitAccumulator++;
            if (_bitAccumulator == 8) { _bitAccumulator = 0; _ibIdx++; }
            return bit;
        }

        /// <summary>
        /// Moves the position back by the given number of bits; EntropyDecodeValue uses it to give
        /// back one bit it has read too many.
        /// </summary>
        private void UnreadBits(int bits)
        {
            int acc = _bitAccumulator - bits;
            _ibIdx += acc >> 3;
            _bitAccumulator = acc & 7;
            if (_bitAccumulator < 0) _bitAccumulator = -_bitAccumulator;
        }

        /// <summary>
        /// Reads one Rice-coded value: a unary prefix of one bits ended by a zero, then k suffix
        /// bits. More than RiceThreshold ones is an escape, followed by readSampleSize raw bits
        /// masked to that width.
        /// </summary>
        private int EntropyDecodeValue(int readSampleSize, int k, int riceKModifierMask)
        {
            int i = 0;
            while (i <= RiceThreshold && ReadBit() != 0) i++;
            if (i > RiceThreshold) return ReadBits(readSampleSize) & (-1 >>> (32 - readSampleSize));
            if (k == 1) return i;

            int extraBits = ReadBits(k);
            // With k 3 and prefix 2, suffix bits 5 give 2*7 + 4 = 18; a suffix of 0 or 1 gives 14
            // and the last bit read goes back to the stream, so such values use only k-1 suffix
            // bits.
            i *= ((1 << k) - 1) & riceKModifierMask;
            if (extraBits > 1) i += extraBits - 1;
            else UnreadBits(1);
            return i;
        }

        /// <summary>
        /// Fills outputBuffer with outputSize signed residuals, adapting k from a running history
        /// of recent values and expanding runs of zeros while that history is small.
        /// </summary>
        private void EntropyRiceDecode(int[] outputBuffer, int outputSize, int readSampleSize, int riceInitialHistory, int riceKModifier, int riceHistoryMult, int riceKModifierMask)
        {
            int history = riceInitialHistory;
            int outputCount = 0;
            int signModifier = 0;

            while (outputCount < outputSize)
            {
                // Adaptive Rice parameter, derived from the bit length of the running history and
                // capped at the k-modifier.
                int k = BitOperations.LeadingZeroCount((uint)((history >> 9) + 3));
                // The two steps give the smaller of 31 minus the leading-zero count and
                // riceKModifier; with the initial history 10, (10>>9)+3 is 3, which has 30 leading
                // zeros, so k starts at 1.
                k = 31 - riceKModifier - k;
                if (k < 0) k += riceKModifier;
                else k = riceKModifier;

                int decodedValue = EntropyDecodeValue(readSampleSize, k, -1) + signModifier;
                // Maps the unsigned value to a signed residual: 0, 1, 2, 3 and 4 become 0, -1, 1,
                // -2 and 2.
                int magnitude = (decodedValue + 1) / 2;
                outputBuffer[outputCount] = (decodedValue & 1) != 0 ? -magnitude : magnitude;

                signModifier = 0;
                // The history moves toward the decoded values scaled by the multiplier and decays
                // by multiplier/512 of itself each step; very large values pin it at 0xFFFF.
                if (decodedValue > 0xFFFF) history = 0xFFFF;
                else history += decodedValue * riceHistoryMult - ((history * riceHistoryMult) >> 9);

                // A small history signals a possible run of zeros; its length is read with its own
                // k, and the run is clamped so it never writes past outputSize.
                if (history < 128 && (outputCount + 1) < outputSize)
                {
                    // The next decoded value gets one added, unless the run exceeded 0xFFFF.
                    signModifier = 1;
                    k = BitOperations.LeadingZeroCount((uint)history) + ((history + 16) / 64) - 24;
                    int zeroes = EntropyDecodeValue(16, k, riceKModifierMask);

                    if (zeroes > 0)
                    {
                        int zEnd = Math.Min(outputCount + 1 + zeroes, outputSize);
                        for (int i = outputCount + 1; i < zEnd; i++) outputBuffer[i] = 0;
                        // outputCount jumps past the run, and the increment below moves it onto
                        // the next unwritten slot.
                        outputCount += zeroes;
                    }

                    if (zeroes > 0xFFFF) signModifier = 0;
                    history = 0;
                }
                outputCount++;
            }
        }

        /// <summary>
        /// Rebuilds samples from residuals in place and returns errorBuffer itself. A count of 0
        /// leaves the residuals as the samples; a count of 31 turns them into a running sum, each
        /// step sign-extended to readSampleSize bits.
        /// </summary>
        private int[] PredictorDecompressFirAdapt(int[] errorBuffer, int outputSize, int readSampleSize, int[] coefTable, int coefNum, int quant)
        {
            if (coefNum == 0) return errorBuffer;
            if (coefNum == 31)
            {
                for (int i = 0; i < outputSize - 1; i++)
                {
                    int val1 = errorBuffer[i]; int val2 = errorBuffer[i + 1]; int shift = 32 - readSampleSize;
                    errorBuffer[i + 1] = (val1 + val2 << shift) >> shift;
                }
                return errorBuffer;
            }

            // The first coefNum+1 samples are also running sums, and they give the predictor its
            // history.
            if (coefNum > 0)
            {
                for (int i = 0; i < coefNum; i++)
                {
                    int val = errorBuffer[i] + errorBuffer[i + 1]; int shift = 32 - readSampleSize;
                    errorBuffer[i + 1] = (val << shift) >> shift;
                }
            }
            int bufferOffset = 0; int signBufferOffset = 32 - readSampleSize;

            // Each later sample is predicted from the coefNum samples before it, taken relative to
            // the oldest at bufferOffset, rounded by adding half of 2^quant before the shift, then
            // added to that base and to the residual.
            for (int i = coefNum + 1; i < outputSize; i++)
            {
                int prediction = 0; int error = errorBuffer[i];
                for (int j = 0; j < coefNum; j++) prediction += (errorBuffer[bufferOffset + coefNum - j] - errorBuffer[bufferOffset]) * coefTable[j];

                int resultValue = (1 << (quant - 1)) + prediction; resultValue >>= quant;
                resultValue = resultValue + errorBuffer[bufferOffset] + error;
                resultValue = (resultValue << signBufferOffset) >> signBufferOffset;
                errorBuffer[bufferOffset + coefNum + 1] = resultValue;

                // Sign-sign adaptation: starting with the coefficient for the oldest sample, each
                // coefficient is nudged by one according to the signs of the residual and its
                // sample difference, while the remaining residual keeps its original sign and is
                // not zero.
                if (error != 0)
                {
                    int sign = error > 0 ? 1 : -1;
                    for (int j = coefNum - 1; j >= 0 && ((sign > 0 && error > 0) || (sign < 0 && error < 0)); j--)
                    {
                        int val = errorBuffer[bufferOffset] - errorBuffer[bufferOffset + coefNum - j];
                        int sim = val < 0 ? -sign : (val > 0 ? sign : 0);
                        coefTable[j] -= sim; val *= sim; error -= (val >> quant) * (coefNum - j);
                    }
                }
                bufferOffset++;
            }
            return errorBuffer;
        }
    }
}
