/*
 * Parses a tab-separated microarray layout file into a grid of blocks and a full-array table of
 * plate positions, and maps block coordinates into image pixels. The constructor reads header
 * lines in a fixed order and builds one GalBlock per block line. It places the blocks in a grid by
 * their distinct Left and Top values, then fills ArrayToPlatePosition from the spot lines. Rows,
 * Cols and the edge properties read back from that grid, so every grid cell must hold a block.
 */
using CommunityToolkit.HighPerformance;
using CommunityToolkit.HighPerformance.Helpers;
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WeltaDor
{
    public class GalBlock
    {
        public Int32 BlockID { get; set; }
        public Int32 BlockRow { get; set; }
        public Int32 BlockCol { get; set; }
        public Double Left { get; set; }
        public Double Top { get; set; }
        public Int32 NRow { get; set; }
        public Int32 NCol { get; set; }
        public Double RowSpacing { get; set; }
        public Double ColSpacing { get; set; }
        /// <summary>
        /// Right and Bottom are the coordinates of the last spot centre, not an outer edge: Left
        /// 100 with 5 columns at spacing 10 gives Right 140.
        /// </summary>
        public Double Right => Left + (NCol - 1) * ColSpacing;
        public Double Bottom => Top + (NRow - 1) * RowSpacing;
        /// <summary>
        /// Linearly maps layout coordinates inside visionArea onto an image of size wholeView,
        /// truncating to whole pixels; width and height use the nRow and nCol arguments, not this
        /// block's NRow and NCol. Example: Left 1500, a visionArea with left 1000 and width 10000,
        /// and an image width of 2000 give a left of 100.
        /// </summary>
        public Rect ToRectArea(Size wholeView, Rect visionArea, int nRow, int nCol)
        {
            var left = (Left - visionArea.Left) * wholeView.Width / visionArea.Width;
            var top = (Top - visionArea.Top) * wholeView.Height / visionArea.Height;
            var width = (nCol - 1) * ColSpacing * wholeView.Width / visionArea.Width;
            var height = (nRow - 1) * RowSpacing * wholeView.Height / visionArea.Height;
            return new Rect((int)left, (int)top, (int)width, (int)height);
        }
        public GalBlock()
        {
        }
    }

    public class GalFileDiscription
    {
        public Int32 BlockType { get; private set; }
        public Boolean IsGridHex => BlockType == 4;
        public Int32 RowsPerBlock { get; private set; }
        public Int32 ColsPerBlock { get; private set; }
        public Int32 NRowOverall { get; private set; }
        public Int32 NColOverall { get; private set; }
        public GalBlock[,] GalBlocks { get; private set; }
        public String[,] ArrayToPlatePosition { get; private set; }

        /// <summary>
        /// Yields every spot row coordinate, block row by block row, using the last block of each
        /// grid row; the sequence is rebuilt on each enumeration.
        /// </summary>
        public IEnumerable<Double> Rows
        {
            get
            {
                {
                    for (int curr = 0; curr < GalBlocks.GetLength(0); curr++)
                    {
                        var galblock = GalBlocks[curr, GalBlocks.GetLength(1) - 1];
                        for (int j = 0; j < galblock.NRow; j++)
                        {
                            yield return galblock.Top + galblock.RowSpacing * j;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Works the same way for columns, using the blocks of the first grid row.
        /// </summary>
        public IEnumerable<Double> Cols
        {
            get
            {
                {
                    for (int curr = 0; curr < GalBlocks.GetLength(1); curr++)
                    {
                        var galblock = GalBlocks[0, curr];
                        for (int j = 0; j < galblock.NCol; j++)
                        {
                            yield return galblock.Left + galblock.ColSpacing * j;
                        }
                    }
                }
            }
        }

        public Double Left => GalBlocks[0, 0].Left;
        public Double Top => GalBlocks[0, 0].Top;
        public Double Right => GalBlocks[GalBlocks.GetLength(0) - 1, GalBlocks.GetLength(1) - 1].Right;
        public Double Bottom => GalBlocks[GalBlocks.GetLength(0) - 1, GalBlocks.GetLength(1) - 1].Bottom;


        public String[,] ArrayToName
        {
            get;
            private set;
        }

        public IReadOnlyDictionary<String, String> PlatePositionsToName
        {
            get;
            private set;
        }

        /// <summary>
        /// Reads the header lines strictly by position: two ignored lines, a type line and a
        /// supplier line that must match fixed text, two more ignored lines, then BlockCount and
        /// BlockType as key=value lines.
        /// </summary>
        public GalFileDiscription(System.IO.StreamReader reader)
        {
            reader.ReadLine();
            reader.ReadLine();
            var line3 = reader.ReadLine();
            if (line3 != "\"Type=GenePix ArrayList V1.0\"")
                throw new ArgumentException("Incorrect GAL File Type");
            var line4 = reader.ReadLine();
            if (line4 != "\"Supplier=Arrayjet Ltd\"")
                throw new ArgumentException("Incorrect GAL File Supplier");
            reader.ReadLine();
            reader.ReadLine();
            var blockCountResult = reader.ReadLine().Trim('"').Split('=');
            if (blockCountResult[0] != "BlockCount")
                throw new ArgumentException("Block Count Not Found");
            int blockCount = int.Parse(blockCountResult[1]);
            var blockTypeResult = reader.ReadLine().Trim('"').Split('=');
            if (blockTypeResult[0] != "BlockType")
                throw new ArgumentException("Block Type Not Found");
            BlockType = int.Parse(blockTypeResult[1]);
            int rowsPerBlock = 0;
            int colsPerBlock = 0;
            List<double> blockTopCoords = new List<double>();
            List<double> blockLeftCoords = new List<double>();
            var blockList = new List<GalBlock>();
            for (int i = 0; i < blockCount; i++)
            {
                // In a block line the ID is the key text after its first five characters. The
                // comma-separated values are taken as Left, Top, an ignored index 2, NCol,
                // ColSpacing, NRow and RowSpacing.
                var galFileBlockInfoStrings = reader.ReadLine().Trim('"').Split('=');
                int blockID = int.Parse(galFileBlockInfoStrings[0].Substring(5));
                var blockData = galFileBlockInfoStrings[1].Split(',');
                GalBlock newGalBlock = new GalBlock()
                {
                    BlockID = blockID,
                    Left = double.Parse(blockData[0]),
                    Top = double.Parse(blockData[1]),
                    NRow = int.Parse(blockData[5]),
                    NCol = int.Parse(blockData[3]),
                    RowSpacing = double.Parse(blockData[6]),
                    ColSpacing = double.Parse(blockData[4]),
                };
                // Exact double equality collects the distinct block origins; after sorting, a
                // block's index among them becomes its grid column or row.
                if (!blockLeftCoords.Contains(newGalBlock.Left))
                    blockLeftCoords.Add(newGalBlock.Left);
                if (!blockTopCoords.Contains(newGalBlock.Top))
                    blockTopCoords.Add(newGalBlock.Top);
                // RowsPerBlock and ColsPerBlock are the largest block sizes, so smaller blocks
                // leave unfilled cells in the full-array table.
                rowsPerBlock = Math.Max(rowsPerBlock, newGalBlock.NRow);
                colsPerBlock = Math.Max(colsPerBlock, newGalBlock.NCol);
                blockList.Add(newGalBlock);
            }
            RowsPerBlock = rowsPerBlock;
            ColsPerBlock = colsPerBlock;
            blockLeftCoords.Sort();
            blockTopCoords.Sort();
            GalBlocks = new GalBlock[blockTopCoords.Count, blockLeftCoords.Count];
            foreach (var curr in blockList)
            {
                for (int i = 0; i < blockLeftCoords.Count; i++)
                {
                    if (curr.Left == blockLeftCoords[i])
                    {
                        curr.BlockCol = i;
                        break;
                    }
                }
                for (int i = 0; i < blockTopCoords.Count; i++)
                {
                    if (curr.Top == blockTopCoords[i])
                    {
                        curr.BlockRow = i;
                        break;
                    }
                }
                // Two blocks with the same Left and Top land in one cell, and the later one
                // replaces the earlier.
                GalBlocks[curr.BlockRow, curr.BlockCol] = curr;
            }
            // Skips the column header line of the spot table.
            reader.ReadLine();
            NRowOverall = blockTopCoords.Count * rowsPerBlock;
            NColOverall = blockLeftCoords.Count * colsPerBlock;
            ArrayToPlatePosition = new string[blockTopCoords.Count * rowsPerBlock, blockLeftCoords.Count * colsPerBlock];
            while (!reader.EndOfStream)
            {
                // Each spot line gives the block number (a 1-based position in file order, not
                // BlockID), the column and row within the block (both 1-based), and the stored
                // text. Example: a block at grid row 1, column 0 with RowsPerBlock 12, plus row 3
                // and column 5, writes cell [14, 4].
                var strs = reader.ReadLine().Split('\t');
                var currBlock = blockList[int.Parse(strs[0]) - 1];
                ArrayToPlatePosition[currBlock.BlockRow * this.RowsPerBlock + int.Parse(strs[2]) - 1, currBlock.BlockCol * this.ColsPerBlock + int.Parse(strs[1]) - 1] = strs[3];
            }
        }
    }
}
