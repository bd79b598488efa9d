/*
 * Wraps an OpenCV VideoCapture opened from the given URL or path at construction, and releases it
 * through the standard dispose pattern.
 */
using System;
using OpenCvSharp;

namespace WeltaDor.SprModeling;

public class SPRScanResultVideoBased : IDisposable
{
    private VideoCapture vid;

    public SPRScanResultVideoBased(string url)
    {
        vid = new VideoCapture(url);
    }

    #region IDisposable Support

    private bool disposedValue = false; // 要检测冗余调用

    /// <summary>
    /// disposedValue makes repeat calls do nothing, and the capture is released only when disposing
    /// is true.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                vid.Dispose();
            }

            vid = null;


            disposedValue = true;
        }
    }

    // 添加此代码以正确实现可处置模式。
    public void Dispose()
    {
        // 更改此代码以在以上 Dispose(bool disposing) 中放置清理代码。
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    #endregion
}
