/*
 * Extends the FFmpeg encoder so that frames still held inside the codec reach the file. Each
 * submitted frame index is recorded, then removed when a packet with that pts comes out. On
 * Dispose, a stored copy of the ending frame is encoded as an I-frame again and again until every
 * recorded index has been written. Only then does the base dispose write the trailer. The Mat and
 * UMat overloads build the AVFrame from EmptyFrame and point its first plane at the image's
 * pixels.
 */
using FFmpeg.AutoGen;
using OpenCvSharp;
using System;
using System.Collections.Generic;
using Size = System.Drawing.Size;
using System.IO;
using System.Threading;

namespace WeltaDor
{
    /// <summary>
    /// A Self-Closing version of Ffmpeg Video Encoder
    /// 
    /// Encoder auotmatically insert last avaliable frame into video encoder while dispose (but be careful that therr are multuple frames in the pipe)
    /// </summary>
    public class SelfClosingFfmpegVideoEncoder : FfmpegVideoEncoder
    {

        /// <summary>
        /// Indexes of frames sent to the encoder whose packets have not come back yet. Only indexes
        /// from 1 up to, but not including, endingFrame are tracked.
        /// </summary>
        List<Int64> uNCollectedFrames = new List<long>();
        /// <summary>
        /// Index from which frames stop being tracked. MaxValue means no ending frame has been set.
        /// </summary>
        Int64 endingFrame = Int64.MaxValue;
        /// <summary>
        /// Copy of the frame that Dispose re-encodes to push out held-back packets.
        /// </summary>
        Mat dumpEndding = new Mat();
        public SelfClosingFfmpegVideoEncoder(String url, Size frameSize, int fps = 1)
        {
            FrameSize = frameSize;
            VideoFile = new FileInfo(url);
            Fps = fps;
        }
        /// <summary>
        /// empty constructor is used for 
        /// </summary>
        public SelfClosingFfmpegVideoEncoder()
        {
        }

        /// <summary>
        /// Encode Nex Frame
        /// </summary>
        /// <param name="frameIndex">Row-first frame data ONLY OF SAME WIDTH AND HEIGHT AFTER INIT. Do not enter frame with different dimension. This should be predumped </param>
        /// <returns>
        /// The video buffer frame index upon succesful encoding, Negation of the index of will be returned instead if append frame upon previous frame is detected after one pass.
        /// Returns 0 while last frame in the buffer should not be encoded
        /// </returns>
        public new Int64 EncodeFrame(ref AVFrame frame)
        {//Store appended frame		
            // The counter is read before the base call increments it, so fcIndex is the pts this
            // frame will get. Example: with frames 1 and 2 outstanding, submitting frame 3 adds 3.
            // If the base call returns packet pts 1, then 1 is removed and 2 and 3 stay pending.
            // Frame 0 is never tracked. This method hides the base one rather than overriding it,
            // so tracking happens only when it is called through this type.
            var fcIndex = Interlocked.Read(ref frameCounter);
            if (fcIndex < endingFrame && fcIndex > 0)
            {
                uNCollectedFrames.Add(fcIndex);
            }

            var rtval = base.EncodeFrame(ref frame);
            if (rtval > 0) { uNCollectedFrames.Remove(rtval); }

            return rtval;
        }

        protected override void OnPacketWritten(long pts)
        {
            uNCollectedFrames.Remove(pts);
        }

        /// <summary>
        /// Encode a frame with custom Picture type (intentioned to be set enforce IFrame periodically)
        /// </summary>
        /// <returns>The video buffer frame index upon succesful encoding, Negation of the index of will be returned instead if append frame upon previous frame is detected after one pass</returns>
        public Int64 EncodeFrame(ref AVFrame frame, bool enforceIFrame, bool isEndingFrame)
        {

            // isEndingFrame takes effect only together with enforceIFrame. The ending index is the
            // counter before encoding, which is this frame's own pts, so this frame and every
            // later one go untracked.
            if (enforceIFrame)
            {
                frame.pict_type = AVPictureType.AV_PICTURE_TYPE_I;
                frame.key_frame = 1;    //key_frame: A boolean value set to true if frame content should be independently decodable (e.g. intra), in which case pictype shall be FF_I/PICT_TYPE_I.) This property is used by codecs and muxers for debugging purpose
                if (isEndingFrame) { endingFrame = Interlocked.Read(ref frameCounter); }
            }
            return EncodeFrame(ref frame);
        }
        /// <summary>
        /// Hides the base Dispose. A using block or an IDisposable reference calls the base version
        /// directly and skips the draining below, so call it through this type.
        /// </summary>
        public new void Dispose()
        {
            // Without an explicit ending frame, the current count becomes the ending index, so the
            // padding frames encoded below are not tracked themselves.
            if (endingFrame == long.MaxValue)
            {
                endingFrame = Interlocked.Read(ref frameCounter);
            }
            // Each padding frame is an I-frame copy of dumpEndding. The loop ends once every
            // tracked index has come back as a packet and been removed. With no stored frame it
            // does not run, and the base dispose flushes what the codec still holds.
            while (uNCollectedFrames.Count > 0 && !dumpEndding.Empty())
            {//frontend encoding
                EncodeFrame(dumpEndding, true, false);
            }
            base.Dispose();
            dumpEndding.Dispose();
        }

        /// <summary>
        /// Version Without AVFrame, Encode Using Opencv Mat
        /// </summary>
        /// <param name="frame">Opencv Mat with dimension same as "framesize" in init section AND TYPE CV_8UC1. This function does not peform chanel extraction or dimension checking</param>
        /// <param name="enforceIFrame">
        /// ON GPU ENCODERS THIS WOULD NOT CHANGE THE ENCODED RESULT.
        /// 
        /// Critmre is Not correctable on GPU encoders
        /// </param>
        /// <param name="isEndingFrame">
        /// SETTING this to TRUE WILL CAUSE ENCODER TO CEASE FOR ANY FURTHER APPENDING. SETTING THIS TO TRUE ALSO REQUIRES ENFORCING IFRAME. IF THIS APPLIES AND ENFORCE I FRAME IS NOT SET, IT WOULD BE EQUIVALENT TO INVOCATION OF ENCODE WITH IFRAME ENFORCED AND ENDING FRAME SET TO TRUE
        /// Ending frame is internal index based
        /// NOTE: DISPOSING THIS OBJECT WILL AUTOMATICALLY BASE ON THE LAST USED FRAMEBUFFER 
        /// </param>
        /// <returns>The video buffer frame index upon succesful encoding, Negation of the index of will be returned instead if append frame upon previous frame is detected after one pass</returns>
        public unsafe Int64 EncodeFrame(Mat frame, bool enforceIFrame = false, bool isEnding = false)
        {
            // The stored padding frame is replaced only by an ending frame. Otherwise the first
            // frame ever encoded is kept. CopyTo makes an owned copy, since the caller's Mat may
            // be released or reused.
            if (isEnding || dumpEndding.Empty())
            {
                frame.CopyTo(dumpEndding);
            }

            // The first plane points straight at the Mat's pixel memory. The Mat must therefore be
            // continuous, 8-bit single-channel and FrameSize in size, and it must stay alive for
            // this call.
            AVFrame toEncode = EmptyFrame();
            toEncode.data[0] = (byte*)frame.DataStart;
            return EncodeFrame(ref toEncode, enforceIFrame, isEnding);
        }

        /// <summary>
        /// Version Without AVFrame, Encode Using Opencv Mat
        /// </summary>
        /// <param name="frame">Opencv Mat with dimension same as "framesize" in init section AND TYPE CV_8UC1. This function does not peform chanel extraction or dimension checking</param>
        /// <param name="enforceIFrame">
        /// ON GPU ENCODERS THIS WOULD NOT CHANGE THE ENCODED RESULT.
        /// 
        /// Critmre is Not correctable on GPU encoders
        /// </param>
        /// <param name="isEndingFrame">
        /// SETTING this to TRUE WILL CAUSE ENCODER TO CEASE FOR ANY FURTHER APPENDING. SETTING THIS TO TRUE ALSO REQUIRES ENFORCING IFRAME. IF THIS APPLIES AND ENFORCE I FRAME IS NOT SET, IT WOULD BE EQUIVALENT TO INVOCATION OF ENCODE WITH IFRAME ENFORCED AND ENDING FRAME SET TO TRUE
        /// Ending frame is internal index based
        /// NOTE: DISPOSING THIS OBJECT WILL AUTOMATICALLY BASE ON THE LAST USED FRAMEBUFFER 
        /// </param>
        /// <returns>The video buffer frame index upon succesful encoding, Negation of the index of will be returned instead if append frame upon previous frame is detected after one pass</returns>
        public Int64 EncodeFrame(UMat frame, bool enforceIFrame = false, bool isEnding = false, double alpha = 1, double beta = 0)
        {
            var temp = new Mat();
            try
            {
                // ConvertTo applies only the depth of CV_8UC1 and keeps the channel count. Each
                // value becomes saturate(value * alpha + beta), so a float image in 0 to 1 with
                // alpha 255 maps onto 0 to 255.
                frame.ConvertTo(temp, MatType.CV_8UC1, alpha, beta);

                return EncodeFrame(temp, enforceIFrame, isEnding);
            }
            finally
            {
                temp.Dispose();
            }
        }
    }

    /// <summary>
    /// Extension methods that forward each readout type to its own static MeanStandardDeviation.
    /// Any sequence of these readouts can call samples.MeanStandardDeviation() and get back a mean
    /// and a standard deviation of the same type.
    /// </summary>
    public static class AutoStatistics
    {
        /// <summary>
        /// Always Processes Curve Readout in order "I_, H_, IV_, III_, Sigma_, E_ // dI_, dH_, dIV_, dIII_, dSigma_, dE_ "
        /// And Always Assume The member is arranged in that same paradigm.
        /// </summary>
        /// <inheritdoc cref="FilterConfigSample.MeanStandardDeviation(IEnumerable{FilterConfigSample})"/>
        public static (WeltaDor.DataStructures.CurveReadout mean, WeltaDor.DataStructures.CurveReadout stdev) MeanStandardDeviation(this IEnumerable<WeltaDor.DataStructures.CurveReadout> samples) => WeltaDor.DataStructures.CurveReadout.MeanStandardDeviation(samples);
        public static (SampleSpotFilterReadOut mean, SampleSpotFilterReadOut stdev) MeanStandardDeviation(this IEnumerable<SampleSpotFilterReadOut> samples) => SampleSpotFilterReadOut.MeanStandardDeviation(samples);
        public static (SampleSpotKineticsBase mean, SampleSpotKineticsBase stdev) MeanStandardDeviation(this IEnumerable<SampleSpotKineticsBase> samples) => SampleSpotKineticsBase.MeanStandardDeviation(samples);


    }
}
