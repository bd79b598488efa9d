/*
 * Creates a Word document on a file stream, either empty with styles read from an embedded
 * resource or cloned from a template, and writes a custom _MarkAsFinal property set to true.
 * CreateDocFrame lays out nested sections as bookmark pairs: a name like "2_1" nests inside "2"
 * and gets a Heading2 title right after its start. The indexer and SectionStart look up those
 * pairs, so callers can insert content before a section's BookmarkEnd. The paragraph helpers only
 * append to the end of the body. Dispose must be called to save and close the package, and it can
 * open the file afterwards.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.CustomProperties;
using DocumentFormat.OpenXml.VariantTypes;

using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;

namespace WeltaDor.ReportGeneration
{
    public class ExperimentReport : IDisposable
    {
        #region MSWordFile

        /// <summary>
        /// Style ids passed to ParagraphStyled; CreateDocFrame builds the same Heading ids by
        /// appending the section level to "Heading".
        /// </summary>
        public static class 样式
        {
            public const string Normal = "Normal";
            public const string Title = "Title";
            public const string Heading1 = "Heading1";
            public const string Heading2 = "Heading2";
            public const string Heading3 = "Heading3";
            public const string Heading4 = "Heading4";
            public const string Heading5 = "Heading5";
        }

        /// <summary>
        /// MSWord 文件的文件操作
        /// </summary>
        public FileStream DocumentFileStream { get; private set; }
        /// <summary>
        /// MSWord 文件
        /// </summary>
        public WordprocessingDocument Document { get; private set; }

        /// <summary>
        /// 完成后使用默认程序打开
        /// </summary>
        public bool OpenInDefaultAppAfterClose { get; set; } = false;

        public MainDocumentPart MDP => Document.MainDocumentPart;

        /// <summary>
        /// Maps each section name given to CreateDocFrame to its bookmark pair; names must be
        /// unique, because Add throws on a duplicate.
        /// </summary>
        private Dictionary<string, (BookmarkStart, BookmarkEnd)> insertedAnchors = new Dictionary<string, (BookmarkStart, BookmarkEnd)>();

        public Body Body => MDP.Document.Body;

        /// <summary>
        /// Next bookmark id; ids start at 0 and are shared by every bookmark this instance inserts.
        /// </summary>
        private int bookmarkIdUsed = 0;

        public ExperimentReport(string savePath, string templatePath = "")
        {
            // File.Create creates or overwrites savePath; the stream stays open until Dispose.
            DocumentFileStream = File.Create(savePath);
            if (templatePath == null || templatePath == "")
            {
                Document = WordprocessingDocument.Create(DocumentFileStream, WordprocessingDocumentType.Document);
                Document.AddMainDocumentPart();

                // Blank documents take their style definitions from a resource embedded in this
                // assembly rather than from a template.
                using (var styleStream = System.Reflection.Assembly.GetAssembly(typeof(ExperimentReport)).GetManifestResourceStream("WeltaDor.ReportGeneration.Styles.xml"))
                    Document.MainDocumentPart.AddNewPart<StyleDefinitionsPart>().FeedData(styleStream);

                Document.MainDocumentPart.Document = new Document();
                Document.MainDocumentPart.Document.Body = new Body();
            }
            else
            {
                // The template is opened read-only and cloned into the output stream; only the
                // clone is kept, and the using block closes the template package.
                try
                {
                    using (var template = WordprocessingDocument.CreateFromTemplate(templatePath, false))
                    {
                        Document = (WordprocessingDocument)template.Clone(DocumentFileStream);
                        // A page break is appended after the template's existing content, so anything
                        // added later starts on a new page.
                        MDP.Document.Body.AppendChild(new ParagraphPageBreak());
                    }
                }
                catch
                {
                    DocumentFileStream.Dispose();
                    throw;
                }
            }

            // 做一波 hack 在能够打开时显示为最终版本
            Document.AddCustomFilePropertiesPart();
            // Writes one custom boolean property whose value is true.
            Document.CustomFilePropertiesPart.Properties = new Properties(
                new CustomDocumentProperty(new VTBool("true"))
                {
                    Name = "_MarkAsFinal",
                    FormatId = "{D5CDD505-2E9C-101B-9397-08002B2CF9AE}",
                    PropertyId = 2
                });
        }

        /// <summary>
        /// 保存 MSWord 文件
        /// </summary>
        public void Dispose()
        {
            // Saving before disposing writes the in-memory parts into DocumentFileStream.
            Document.Save();

            // The full path is read from the stream before the stream is closed.
            var info = new System.IO.FileInfo(DocumentFileStream.Name);

            Document.Dispose();
            DocumentFileStream.Dispose();

            if (OpenInDefaultAppAfterClose)
            {
                // Passing the path to explorer opens it with the program associated with its file
                // type.
                Process.Start("explorer", info.FullName);
            }

        }

        #endregion

        #region Structure Frame

        /// <summary>
        /// Returns everything before the last underscore, e.g. "2_1_3" gives "2_1"; a name without
        /// an underscore gives null, which marks a top-level section.
        /// </summary>
        private static string GetParentSectionName(string sectionName)
        {
            for (int i = sectionName.Length - 1; i >= 0; i--)
            {
                if (sectionName[i] == '_')
                {
                    return sectionName.Substring(0, i);
                }
            }
            return null;
        }

        /// <summary>
        /// Counts every underscore, so "2" is level 0 and "2_1_3" is level 2.
        /// </summary>
        private static int GetSectionLevel(string sectionName)
        {
            int count = 0;
            for (int i = 0; i < sectionName.Length; i++)
            {
                if (sectionName[i] == '_')
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// 创建整个文档的确定的等级框架 ( 例如各种 1.2.3 这种三个等级的部分, 每个部分的标题 )
        /// 插入后可根据 Name 访问到对应的 BookmarkEnd, 通过其可以决定内容插入的位置
        /// </summary>
        /// <param name="structures">section 数据的 Name 以 _ 分割</param>
        public void CreateDocFrame(params (string name, string textForTitle)[] structures)
        {
            // Entries are handled in order, so a parent must be listed before its children;
            // otherwise this[parentName] returns null and inserting before it throws.
            foreach (var structure in structures)
            {
                var parentName = GetParentSectionName(structure.name);

                var insertOut = (null as BookmarkStart, null as BookmarkEnd);

                if (parentName == null)
                {
                    // Top-level sections are appended to the end of the body, after all earlier
                    // sections.
                    insertOut = BookmarkAppendChild("Section_" + structure.name, Body);
                }
                else
                {
                    // A child's pair goes just before the parent's BookmarkEnd, so it sits inside
                    // the parent's range after earlier children; e.g. "2", "2_1", "2_2" gives
                    // start2, start2_1, end2_1, start2_2, end2_2, end2.
                    insertOut = BookmarkInsertBeforeSelf("Section_" + structure.name, this[parentName]);
                }

                if (structure.textForTitle != null)
                {
                    // The heading number is the depth plus one, e.g. "2_1" has one underscore and
                    // gets Heading2.
                    int level = GetSectionLevel(structure.name) + 1;
                    // The title goes right after the BookmarkStart, so it precedes any content
                    // later inserted before the BookmarkEnd.
                    insertOut.Item1.InsertAfterSelf(new ParagraphStyled(structure.textForTitle, "Heading" + level.ToString()));
                }

                // Registration happens after insertion, so a duplicate name throws here with its
                // bookmarks already in the document.
                insertedAnchors.Add(structure.name, insertOut);
            }
        }

        /// <summary>
        /// Returns the section's BookmarkEnd, or null for an unknown name; content inserted before
        /// it lands at the end of that section.
        /// </summary>
        public BookmarkEnd this[string index]
        {
            get
            {
                if (insertedAnchors.TryGetValue(index, out var re))
                {
                    return re.Item2;
                }
                else
                {
                    return null;
                }
            }
        }
        /// <summary>
        /// Returns the section's BookmarkStart, or null for an unknown name.
        /// </summary>
        public BookmarkStart SectionStart(string index)
        {
            if (insertedAnchors.TryGetValue(index, out var re))
            {
                return re.Item1;
            }
            else
            {
                return null;
            }
        }


        public int NewBookmarkID()
        {
            // Post-increment hands out 0, 1, 2 and so on, one id per start/end pair.
            return bookmarkIdUsed++;
        }

        /// <summary>
        /// 在 target 子树末尾插入由 BookmarkStart 和 BookmarkEnd 标志的一对标记
        /// 在方法运行后 name 即可使用
        /// </summary>
        /// <param name="name">标记相应的名字</param>
        /// <param name="target">将在此子树插入</param>
        public (BookmarkStart, BookmarkEnd) BookmarkAppendChild(string name, OpenXmlElement target)
        {
            var bookmarkId = NewBookmarkID().ToString();
            // Start and end become the last two children of target, leaving an empty range that
            // content can be put into by inserting before the end.
            var start = target.AppendChild(new BookmarkStart() { Name = name, Id = bookmarkId });
            var end = target.AppendChild(new BookmarkEnd() { Id = bookmarkId });

            return (start, end);
        }

        /// <summary>
        /// 在 target 后插入由 BookmarkStart 和 BookmarkEnd 标志的一对标记
        /// 在方法运行后 name 即可使用
        /// </summary>
        /// <param name="name">标记相应的名字</param>
        /// <param name="target">将在此元素后插入</param>
        public (BookmarkStart, BookmarkEnd) BookmarkInsertAfterSelf(string name, OpenXmlElement target)
        {
            var bookmarkId = NewBookmarkID().ToString();
            // Each InsertAfterSelf puts its element directly after target, so the end goes in
            // first and the start then lands between them: target, start, end.
            var end = target.InsertAfterSelf(new BookmarkEnd { Id = bookmarkId });
            var start = target.InsertAfterSelf(new BookmarkStart() { Name = name, Id = bookmarkId });

            return (start, end);
        }

        /// <summary>
        /// 在 target 前插入由 BookmarkStart 和 BookmarkEnd 标志的一对标记
        /// 在方法运行后 name 即可使用
        /// </summary>
        /// <param name="name">标记相应的名字</param>
        /// <param name="target">将在此元素前插入</param>
        public (BookmarkStart, BookmarkEnd) BookmarkInsertBeforeSelf(string name, OpenXmlElement target)
        {
            var bookmarkId = NewBookmarkID().ToString();
            // Each InsertBeforeSelf puts its element directly before target, so inserting start
            // and then end gives start, end, target.
            var start = target.InsertBeforeSelf(new BookmarkStart() { Name = name, Id = bookmarkId });
            var end = target.InsertBeforeSelf(new BookmarkEnd() { Id = bookmarkId });

            return (start, end);
        }


        #endregion

        public Paragraph 插入段落(string 内容 = null, string 样式 = 样式.Normal)
        {
            // Appends after every bookmark already in the body, so the paragraph never falls
            // inside a section's range; to fill a section, insert before this[name] instead.
            return Document.MainDocumentPart.Document.Body.AppendChild(new ParagraphStyled(内容, 样式));
        }

        public Paragraph 插入分页段()
        {
            // Also appends at the very end of the body, after all section bookmarks.
            return Document.MainDocumentPart.Document.Body.AppendChild(new ParagraphPageBreak());
        }
    }
}
