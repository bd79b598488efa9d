/*
 * Helpers for assembling Word reports with the Open XML SDK. They build hyperlinks to anchors,
 * flatten nested sequences and format mean ± deviation pairs as text. Images from a stream, an
 * OpenCvSharp Mat, a Bitmap or a ScottPlot plot are stored as PNG image parts of the main
 * document. ToDrawing and ToParagraph then turn such a part into an inline picture. A part must be
 * added to the document before ToDrawing runs, because the picture refers to it by the
 * relationship id its parent assigns.
 */
using System.Collections.Generic;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml;
using Pic = DocumentFormat.OpenXml.Drawing.Pictures;
using W = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;
using System;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using System.Drawing.Imaging;

namespace WeltaDor.ReportGeneration;
public static class DocumentTools
{
    private static int drawingId;
    /// <summary>
    /// Anchor points inside the same document. When no tooltip is given, the anchor text is shown
    /// instead.
    /// </summary>
    public static Hyperlink HyperlinkFromText(string text,string anchor,string? toolTip = null)
    {
        return new Hyperlink(new Run(new RunProperties(new RunStyle { Val = "Hyperlink" }), new Text(text)))
        {
            Anchor = anchor,
            Tooltip = toolTip ?? anchor,
        };
    }

    /// <summary>
    /// Flattens lazily: nothing is read until enumeration, and a null inner sequence throws only
    /// when reached.
    /// </summary>
    public static IEnumerable<T> Aggregate<T>(this IEnumerable<IEnumerable<T>> valss)
    {
        foreach (var item in valss)
        {
            foreach (var val in item)
            {
                yield return val;
            }
        }
    }


    /// <summary>
    /// (1.234, 0.056) gives "1.23±0.06" by default, or "1.23", "±" and "0.06" separated by newlines
    /// when threeLines is set. The numbers use the current culture.
    /// </summary>
    public static string ToText(this (double mean,double stdev) val, bool threeLines = false, string fmtMean = "F2", string fmtStdev = "F2")
    {
        if (threeLines)
        {
            return val.mean.ToString(fmtMean) + "\n±\n" + val.stdev.ToString(fmtStdev);
        }
        return val.mean.ToString(fmtMean) + "±" + val.stdev.ToString(fmtStdev);
    }

    public static ImagePart AddImagePart(this MainDocumentPart doc, ImagePartType imgType, Stream imgData)
    {
        ImagePart imagePart = doc.AddImagePart(imgType);
        // FeedData copies from the stream's current position; the stream stays owned by the
        // caller.
        imagePart.FeedData(imgData);
        return imagePart;
    }

    public static ImagePart AddImagePart(this MainDocumentPart doc, OpenCvSharp.Mat mat)
    {
        // The Mat is encoded to PNG bytes in memory, so its channel layout must be one that PNG
        // encoding accepts.
        return doc.AddImagePart(ImagePartType.Png, new MemoryStream(mat.ImEncode(".png")));
    }

    public static ImagePart AddImagePart(this MainDocumentPart doc, System.Drawing.Bitmap bitmap)
    {
        using MemoryStream mstream = new MemoryStream();
        bitmap.Save(mstream, ImageFormat.Png);
        // Bitmap.Save leaves the position at the end, and without rewinding FeedData would copy
        // nothing.
        mstream.Position = 0;
        var imagePart = doc.AddImagePart(ImagePartType.Png);
        imagePart.FeedData(mstream);
        return imagePart;
    }

    public static ImagePart AddImagePart(this MainDocumentPart doc, ScottPlot.Plot plot, int width = 800, int height = 800)
    {
        // The plot is rendered at width by height pixels, 800 x 800 unless given.
        using var plotImage = plot.GetImage(width, height);
        var imgBytes = plotImage.GetImageBytes();

        MemoryStream module = new MemoryStream();
        try
        {
            module = new MemoryStream(imgBytes);
            // A Bitmap read from a stream keeps depending on that stream, so a copy is made before
            // the stream is closed in finally.
            using var decoded = new System.Drawing.Bitmap(module);
            using var img = new System.Drawing.Bitmap(decoded);
            return doc.AddImagePart(img);
        }
        catch (ArgumentNullException noModule)
        {
            throw noModule;
        }
        catch (ArgumentException noFormat)
        {
            throw noFormat;
        }
        finally
        {
            module.Close();
        }
    }

    /// <summary>
    /// Sizes are in EMU (914,400 per inch), so 4,000,000 is about 4.37 in, or 11.1 cm.
    /// </summary>
    public static Paragraph ToParagraph(this ImagePart imgPart, long xL = 4000000L, long yL = 4000000L)
    {
        return new Paragraph(new Run(imgPart.ToDrawing(xL, yL)));
    }

    public static Drawing ToDrawing(this ImagePart imgPart, long xL = 4000000L, long yL = 4000000L)
    {
        // The part must already belong to a parent, or First throws. The id is valid only in that
        // first parent, so the drawing must be placed there.
        var parentPart = imgPart.GetParentParts().First();
        string rId = parentPart.GetIdOfPart(imgPart);
        // Extent and the shape's Extents both use xL and yL, and Stretch with FillRectangle scales
        // the image to exactly that box whatever its pixel aspect.
        return new Drawing(new W.Inline(new W.Extent() { Cx = xL, Cy = yL },
                    new W.EffectExtent() { LeftEdge = 0L, TopEdge = 0L, RightEdge = 0L, BottomEdge = 0L },
                    new W.DocProperties() { Id = (UInt32Value)(uint)System.Threading.Interlocked.Increment(ref drawingId), Name = "Picture 1" },
                    new W.NonVisualGraphicFrameDrawingProperties(new A.GraphicFrameLocks() { NoChangeAspect = true }),
                    new A.Graphic(
                        new A.GraphicData(
                            new Pic.Picture(
                                new Pic.NonVisualPictureProperties
                                {
                                    NonVisualDrawingProperties = new Pic.NonVisualDrawingProperties
                                    {
                                        Id = 0U,
                                        Name = $"New Bitmap Image.jpg"
                                    },
                                    NonVisualPictureDrawingProperties = new Pic.NonVisualPictureDrawingProperties()
                                },
                                new Pic.BlipFill(
                                    new A.Blip()
                                    {
                                        Embed = rId,
                                        CompressionState =
                                        A.BlipCompressionValues.Print
                                    },
                                    new A.Stretch(
                                        new A.FillRectangle())),
                                new Pic.ShapeProperties(
                                    new A.Transform2D(
                                        new A.Offset { X = 0L, Y = 0L },
                                        new A.Extents { Cx = xL, Cy = yL }),
                                    new A.PresetGeometry(
                                        new A.AdjustValueList()
                                    ) { Preset = A.ShapeTypeValues.Rectangle })))
                        {
                            // This URI marks the graphic data as a picture, which is what lets the
                            // Pic.Picture content be read as an image.
                            Uri =
                            "http://schemas.openxmlformats.org/drawingml/2006/picture"
                        }))
                    {
                        DistanceFromTop = 0U,
                        DistanceFromBottom = 0U,
                        DistanceFromLeft = 0U,
                        DistanceFromRight = 0U,
                    });
    }
}
