/*
 * Holds a quadrilateral grid of sample spots fixed by four corner anchors, stored as a 2 × 2 × 2
 * array (row, column, x/y), and derives every spot by bilinear interpolation between them. For a
 * hex layout it can also shift alternate rows sideways. Computed spots, the inner frame and the
 * outer frame are cached, and every setter that alters geometry or counts calls RefreshBuffer so
 * the next read rebuilds them. Splitting methods find a cell by binary search over row and column
 * bands, then build child grids from the parent's corner spots through a private constructor, with
 * the parent's hex flag switched off meanwhile. Starting row and column are global indices, which
 * DumpToArray uses to place spots in a shared array and the corner labels display.
 */
using CommunityToolkit.HighPerformance.Helpers;
using CommunityToolkit.Mvvm.ComponentModel;
using FFmpeg.AutoGen;
using NumSharp;
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace WeltaDor {
	/// <summary>
	/// Cartesian quadrilateral configuration defined by a collection of "grid" points
	/// </summary>
	public class PartialGrid : INotifyPropertyChanged {
		/*
		 *                  0                          3
		 *                  *——————————————————————————*
		 *                 |                            |
		 *                 |                            |
		 *                 |                            |
		 *                 |                            |
		 *                 |                            |
		 *                  *——————————————————————————*
		 *                  2                          1
		 */
		private double _HexShift=-0.5;
		/// <summary>
		/// Anchors collection:
		/// 1st dim: row
		/// 2nd dim: col
		/// 3rd dim: [x&y]
		/// </summary>
		NDArray anchors = null;
		/// <summary>
		/// Cached outer frame, the four straight sides between the anchors, valid while
		/// _outterFrameBufferUnchanged is true.
		/// </summary>
		private List<GeometricalPath> _outterFrame = [];
		private int _NRow;
		private int _NCol;
		private int _StartingRow;
		private int _StartingCol;
		private bool _IsHex;
		private bool _outterFrameBufferUnchanged;
		/// <summary>
		/// Cached inner frame arrows, valid while _frameBufferUnchanged is true.
		/// </summary>
		private List<GeometricalPath> _frame = [];
		private bool _frameBufferUnchanged;
		private bool _allPointsBufferUnchanged;
		/// <summary>
		/// Cached spot positions, NRow × NCol × 2, valid while _allPointsBufferUnchanged is true;
		/// RefreshBuffer clears all three flags.
		/// </summary>
		private NDArray _allPoints;
		public event PropertyChangedEventHandler? PropertyChanged;
		private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
			=> PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		#region Getter&Setters
		public bool IsLocked { get; set; } = false;
		public bool IsSelected { get; set; } = false;
		/// <summary>
		/// Flattens anchors by row, then column, then x and y into eight ints, and rebuilds the 2 ×
		/// 2 × 2 array from that same order; for a Rect-built grid that is Left, Top, Right, Top,
		/// Left, Bottom, Right, Bottom.
		/// </summary>
		public int[] AnchorAttribute {
			get => anchors.ToArray<int>();
			set {
				anchors = new(value, new(2, 2, 2));
				RefreshBuffer();
				anchorChangedEvent?.Invoke(this);
			}
		}
		/// <summary>
		/// Counts of zero or less are ignored, yet both notifications still fire, so bindings
		/// re-read the unchanged value.
		/// </summary>
		public int NRow {
			get => _NRow;
			set {
				if (value > 0) {
					_NRow = value;
					RefreshBuffer();
				}
				NotifyPropertyChanged();
				NotifyPropertyChanged(nameof(EndingRow));
			}
		}
		public int NCol {
			get => _NCol;
			set {
				if (value > 0) {
					_NCol = value;
					RefreshBuffer();
				}
				NotifyPropertyChanged();
				NotifyPropertyChanged(nameof(EndingCol));
			}
		}
		/// <summary>
		/// Moving the start changes the global index range, not spot positions, but the caches are
		/// dropped because the hex shift picks rows by StartingRow parity.
		/// </summary>
		public int StartingRow {
			get => _StartingRow;
			set {
				_StartingRow = value;
				RefreshBuffer();
				NotifyPropertyChanged();
				NotifyPropertyChanged(nameof(EndingRow));
			}
		}
		public int StartingCol {
			get => _StartingCol;
			set {
				_StartingCol = value;
				RefreshBuffer();
				NotifyPropertyChanged();
				NotifyPropertyChanged(nameof(EndingCol));
			}
		}
		/// <summary>
		/// Setting resizes through NRow, so a value below StartingRow yields a non-positive count
		/// that is ignored; e.g. StartingRow 4 and EndingRow 9 give NRow 6.
		/// </summary>
		public int EndingRow {
			get => StartingRow + NRow - 1;
			set {
				NRow = value - StartingRow + 1;
				RefreshBuffer();
				NotifyPropertyChanged();
			}
		}
		public int EndingCol {
			get => StartingCol + NCol - 1;
			set {
				NCol = value - StartingCol + 1;
				RefreshBuffer();
				NotifyPropertyChanged();
			}
		}
		/// <summary>
		/// Private copies of the ending indices, read by DumpToArray and CollideWith.
		/// </summary>
		private int _EndingRow => StartingRow + NRow - 1;
		private int _EndingCol => StartingCol + NCol - 1;
		public bool IsHex {
			get => _IsHex;
			set {
				_IsHex = value;
				RefreshBuffer();
				NotifyPropertyChanged();
			}
		}
		public double HexShift {
			get => _HexShift;
			set {
				_HexShift = value;
				RefreshBuffer();
				NotifyPropertyChanged();
			}
		}

		/// <summary>
		/// Marks all three caches stale; nothing is recomputed until Frame, OutterFrame or
		/// AllPoints is next read.
		/// </summary>
		public void RefreshBuffer() {
			_frameBufferUnchanged = false;
			_outterFrameBufferUnchanged = false;
			_allPointsBufferUnchanged = false;
		}

		/// <summary>
		/// Binary search for the cell row holding pt: tests the full-width quadrilateral between
		/// row upLim and the midpoint row, keeps that half on a hit and the lower half otherwise,
		/// and returns the upper row of the cell once one row is left. E.g. NRow 8 first tests rows
		/// 0–4, then 0–2 or 4–6.
		/// </summary>
		private int locateRow(Point pt, int upLim, int botLim) {
			if (botLim - upLim == 1) return upLim;
			if (CVTools.InClosedTetragon(pt, this[upLim, 0], this[(upLim + botLim) / 2, NCol - 1], this[upLim, NCol - 1], this[(upLim + botLim) / 2, 0]))
				return locateRow(pt, upLim, (upLim + botLim) / 2);
			return locateRow(pt, (upLim + botLim) / 2, botLim);
		}
		private int locateRow(Point pt) => locateRow(pt, 0, this.NRow);
		/// <summary>
		/// Same search over columns, inside the band between rows Row and Row + 1, so it needs
		/// locateRow's result; it returns the left column of the cell.
		/// </summary>
		private int locateCol(Point pt, int lLim, int rLim, int Row) {
			if (rLim - lLim == 1) return lLim;
			else if (CVTools.InClosedTetragon(pt, this[Row, lLim], this[Row + 1, (lLim + rLim) / 2], this[Row, (lLim + rLim) / 2], this[Row + 1, lLim]))
				return locateCol(pt, lLim, (lLim + rLim) / 2, Row);
			else return locateCol(pt, (lLim + rLim) / 2, rLim, Row);
		}
		private int locateCol(Point pt, int Row) => locateCol(pt, 0, this.NCol, Row);
		#endregion
		#region All-by-1
		/// <summary>
		/// Yields the grid itself when r is 0 and nothing for any other value.
		/// </summary>
		public IEnumerable<PartialGrid> SplitRow(int r) {
			if (r == 0) yield return this;
		}
		#endregion
		#region Grid-Disassembly
		/// <summary>
		/// Work as an iterator that split the grid(whatever fineness) to individual 4-anchor(from top-left,top-right,bottom-left to bottom-right) grids
		/// </summary>
		public IEnumerable<PartialGrid> FinestSplit() {
			// Children are built from unshifted spots. Because this is an iterator, the flag comes
			// back only once enumeration runs to its end; each child carries the original flag.
			bool shouldBeHex = IsHex;
			IsHex = false;
			// Rows and columns advance by two, so each child spans points i..i+1 and j..j+1; an
			// odd count leaves a last child of one row or column, e.g. NRow 5 gives row pairs
			// (0,1), (2,3) and (4,4).
			for (int i = 0; i < NRow; i += 2) {
				int rSt = i, rEd = (i + 1);
				if (NRow == rEd) rEd--;
				for (int j = 0; j < NCol; j += 2) {
					int cSt = j, cEd = j + 1;
					if (NCol == cEd) cEd--;
					yield return new(this, (rSt, cSt), (rEd, cEd), shouldBeHex);
				}
			}
			IsHex = shouldBeHex;
		}
		#endregion
		#region Constructors
		/// <summary>
		/// Builds a child whose anchors are the parent's spots at the corners of rows s.row..e.row
		/// and columns s.col..e.col, so the parent's hex flag must already be off for unshifted
		/// corners.
		/// </summary>
		private PartialGrid(PartialGrid o, (int row, int col) s, (int row, int col) e, bool hex) {
			//top
			//bottom
			anchors = new int[,,] { { { o[s.row, s.col].X, o[s.row, s.col].Y }, { o[s.row, e.col].X, o[s.row, e.col].Y } } ,
				{ { o[e.row, s.col].X, o[e.row, s.col].Y }, { o[e.row, e.col].X, o[e.row, e.col].Y } }};
			// A single-row child would have coincident top and bottom edges, so anchors 2 and 1
			// move 5 pixels down; the single-column case below moves anchors 3 and 1 5 pixels
			// right.
			if (s.row==e.row) {
				var mv=new Point(0, 5);
				this[2] = this[2] + mv;
				this[1] = this[1] + mv;
			}
			if (s.col == e.col) {
				var mv = new Point(5, 0);
				this[3] = this[3] + mv;
				this[1] = this[1] + mv;
			}
			// Start indices go straight into the fields, then EndingRow and EndingCol derive the
			// counts. E.g. parent start row 10, s.row 2 and e.row 3 give StartingRow 12, EndingRow
			// 13 and NRow 2; global indices keep the row parity the hex shift reads.
			_StartingRow = o.StartingRow + s.row;
			_StartingCol = o.StartingCol + s.col;
			EndingRow = e.row + o.StartingRow;
			EndingCol = e.col + o.StartingCol;
			IsHex = hex;
		}
		/// <summary>
		/// Default constructor
		/// </summary>
		public PartialGrid() {
			// Anchors start at the origin, and NRow and NCol stay zero until set.
			anchors = np.zeros(8).astype(np.int32, true).reshape(2, 2, 2);
		}
		/// <summary>
		/// Build GridConfiguration from CV-Rectangle-ROI
		/// </summary>
		public PartialGrid(Rect rectPos, int NRow, int NCol, bool IsHex) {
			anchors = np.zeros(8).astype(np.int32, true).reshape(2, 2, 2);
			// Writes x for column 0 and column 1 across both rows, then y for row 0 and row 1
			// across both columns, giving an axis-aligned rectangle.
			anchors[Slice.Ellipsis, 0, 0] = rectPos.Left;
			anchors[Slice.Ellipsis, 1, 0] = rectPos.Right;
			anchors[0, Slice.Ellipsis, 1] = rectPos.Top;
			anchors[1, Slice.Ellipsis, 1] = rectPos.Bottom;

			// Assigned through the properties, so non-positive counts are ignored and the caches
			// are marked stale.
			this.NRow = NRow;
			this.NCol = NCol;
			this.IsHex = IsHex;
		}
		/// <summary>
		/// ONLY for SERIALIZATION
		/// </summary>
		public PartialGrid(int left, int right, int top, int bottom, int NRow, int NCol, bool IsHex) {
			anchors = np.zeros(8).astype(np.int32, true).reshape(2, 2, 2);
			anchors[Slice.Ellipsis, 0, 0] = left;
			anchors[Slice.Ellipsis, 1, 0] = right;
			anchors[0, Slice.Ellipsis, 1] = top;
			anchors[1, Slice.Ellipsis, 1] = bottom;

			this.NRow = NRow;
			this.NCol = NCol;
			this.IsHex = IsHex;
		}
		#endregion
		#region Calculation
		[XmlIgnore]
		public List<GeometricalPath> OutterFrame => GetOutterFrame();
		public List<GeometricalPath> GetOutterFrame() {
			if (_outterFrameBufferUnchanged) return _outterFrame;
			// Sides run top-left to bottom-left, top-left to top-right, bottom-right to
			// bottom-left and bottom-right to top-right.
			_outterFrame = [
				new GeometricalPath(new((int)anchors[0, 0, 0], (int)anchors[0, 0, 1]), new((int)anchors[1, 0, 0], (int)anchors[1, 0, 1]),GeometricalPath.Type.Line),

				new GeometricalPath(new((int)anchors[0, 0, 0], (int)anchors[0, 0, 1]), new((int)anchors[0, 1, 0], (int)anchors[0, 1, 1]),GeometricalPath.Type.Line),

				new GeometricalPath(new((int)anchors[1, 1, 0], (int)anchors[1, 1, 1]), new((int)anchors[1, 0, 0], (int)anchors[1, 0, 1]),GeometricalPath.Type.Line),

				new GeometricalPath(new((int)anchors[1, 1, 0], (int)anchors[1, 1, 1]), new((int)anchors[0, 1, 0], (int)anchors[0, 1, 1]),GeometricalPath.Type.Line)
			];
			_outterFrameBufferUnchanged = true;
			return _outterFrame;
		}
		/// <summary>
		/// Collect all paths that forms up the fishing-net-like configuration
		/// Since Grid points does not need to be aligned, the sides are not necessarily straight line
		/// </summary>
		[XmlIgnore]
		public List<GeometricalPath> Frame => GetFrame();
		public List<GeometricalPath> GetFrame() {
			if (_frameBufferUnchanged) return _frame;
			// Spots are truncated to int once. Each spot then gets an arrow from its upper
			// neighbour and one from its left neighbour, so a 3 × 4 grid gives 4·2 + 3·3 = 17
			// arrows.
			NDArray mPts = AllPoints.astype(np.int32);
			List<GeometricalPath> frame = [];
			for (int i = 0; i < NRow; i++) {
				for (int j = 0; j < NCol; j++) {
					if (i > 0) {
						frame.Add(new GeometricalPath(
						new Point((int)mPts[i - 1, j, 0], (int)mPts[i - 1, j, 1]),
						new Point((int)mPts[i, j, 0], (int)mPts[i, j, 1]),
						GeometricalPath.Type.Arrow
						));
					}
					if (j > 0) {
						frame.Add(new GeometricalPath(
						new Point((int)mPts[i, j - 1, 0], (int)mPts[i, j - 1, 1]),
						new Point((int)mPts[i, j, 0], (int)mPts[i, j, 1]),
						GeometricalPath.Type.Arrow
						));
					}
				}
			}
			_frame = frame;
			_frameBufferUnchanged = true;
			return frame;
		}
		[XmlIgnore]
		public NDArray AllPoints => GetAllPoints();
		public NDArray GetAllPoints() {
			if (_allPointsBufferUnchanged) return _allPoints;

			// Index vectors broadcast as rows × columns × 1 and have at least two entries, so a
			// single row or column still gets both corner weights.
			NDArray mIndRow = np.arange(Math.Max(2, this.NRow))[Slice.All, Slice.NewAxis, Slice.NewAxis];
			NDArray mIndCol = np.arange(Math.Max(2, this.NCol))[Slice.NewAxis, Slice.All, Slice.NewAxis];

			// Bilinear blend: each anchor is weighted by the product of index distances from the
			// opposite corner, the reversed range giving n−1−i. E.g. for a 100 × 50 rectangle at
			// the origin with 3 rows and 5 columns, spot (1,2) is x = (100·2 + 100·2)/(4·2) = 50
			// and y = (50·2 + 50·2)/8 = 25.
			NDArray res = anchors[1, 1] * (mIndRow * mIndCol) +
				anchors[1, 0] * (mIndRow * mIndCol[Slice.All, "::-1"]) +
				anchors[0, 1] * (mIndRow["::-1"] * mIndCol) +
				anchors[0, 0] * (mIndRow["::-1"] * mIndCol[Slice.All, "::-1"]);
			// With one column the padded width is 2, so the divisor would be 1 and dividing is
			// skipped; the same holds for rows.
			if (NCol != 1)
				res = res / (this.NCol-1);
			if (this.NRow != 1) {
				res /= (this.NRow - 1);
				if (this.IsHex) {
					// Rows with an odd global index are shifted: odd local rows when the grid
					// starts on an even row, even local rows otherwise. The offset is HexShift
					// times one column step of that row, (last − first)/(columns − 1); with width
					// 100, 5 columns and −0.5, that is −12.5 in x.
					if (StartingRow % 2 == 0) {
						NDArray le = res["1::2"];
						res["1::2"] += (le["::", -1] - le["::", 0])["::", Slice.NewAxis] *
						this.HexShift / (Math.Max(2, this.NCol) - 1);
					}
					else {
						NDArray le = res["0::2"];
						res["0::2"] += (le["::", -1] - le["::", 0])["::", Slice.NewAxis] *
						this.HexShift / (Math.Max(2, this.NCol) - 1);
					}
				}
			}
			// Trims the padding row or column added for single-row or single-column grids.
			_allPoints = res[new Slice[] { new Slice(0, NRow, 1), new Slice(0, NCol, 1) }];
			_allPointsBufferUnchanged = true;
			return _allPoints;
		}
		#endregion

		#region Events
		private event Action<PartialGrid>? anchorChangedEvent;
		/// <summary>
		/// Raised by the anchor indexer setter whenever one of the four anchors is assigned, and
		/// by AnchorAttribute when all four are replaced.
		/// </summary>
		public event Action<PartialGrid> AnchorChangedEvent {
			add => anchorChangedEvent += value;
			remove => anchorChangedEvent -= value;
		}
		#endregion
		#region Indexers
        /// <summary>
        /// Anchor order follows the diagram: 0 top-left, 1 bottom-right, 2 bottom-left and 3
        /// top-right; any other index throws.
        /// </summary>
        public Point this[int anchorInd] {
			get => anchorInd switch {
				0 => new((int)anchors[0, 0, 0], (int)anchors[0, 0, 1]),
				1 => new((int)anchors[1, 1, 0], (int)anchors[1, 1, 1]),
				2 => new((int)anchors[1, 0, 0], (int)anchors[1, 0, 1]),
				3 => new((int)anchors[0, 1, 0], (int)anchors[0, 1, 1]),
				_ => throw new ArgumentOutOfRangeException("Index Ranging Out"),
			};
			set {
				switch (anchorInd) {
					case 0:
						anchors[0, 0, 0] = value.X;anchors[0, 0, 1] = value.Y;
						break;
					case 1:
						anchors[1, 1, 0] = value.X; anchors[1, 1, 1] = value.Y;
						break;
					case 2:
						anchors[1, 0, 0] = value.X; anchors[1, 0, 1] = value.Y;
						break;
					case 3:
						anchors[0, 1, 0] = value.X; anchors[0, 1, 1] = value.Y;
						break;
					default:
						throw new ArgumentOutOfRangeException("Index Ranging Out");
				}
                RefreshBuffer();
				anchorChangedEvent?.Invoke(this);
            }
		}
		/// <summary>
		/// Reads the computed spot and truncates both coordinates to int.
		/// </summary>
		public Point this[int row, int col] {
			get {
				var re = AllPoints[row, col];
				return new Point((int)re[0], (int)re[1]);
			}
		}
		#endregion
		#region Export
		/// <summary>
		/// Writes this grid's spots at its global start row and column, first growing totalArray
		/// when an ending index falls outside. The result may be a new array, so callers must keep
		/// the return value; e.g. a 4 × 4 array and a grid starting at (3,2) with 3 rows and 2
		/// columns give a 6 × 4 array.
		/// </summary>
		public NDArray DumpToArray(NDArray totalArray) {
			if(this._EndingRow >= totalArray.Shape[0] || this._EndingCol >= totalArray.Shape[1]) {
				NDArray newTotalArray = np.zeros(new Shape(Math.Max(this._EndingRow + 1, totalArray.Shape[0]),
					Math.Max(this._EndingCol + 1, totalArray.Shape[1]), 2), NPTypeCode.Int32);
				// Old contents go into the top-left block of the zero-filled larger array.
				newTotalArray[new Slice(0, totalArray.shape[0]), new Slice(0, totalArray.shape[1])] = totalArray;
				totalArray = newTotalArray;
			}
			totalArray[new Slice(StartingRow, StartingRow + NRow), new Slice(StartingCol, StartingCol + NCol)] = AllPoints;
			return totalArray;
		}
		#endregion
		#region Overloaded Operators
		/// <summary>
		/// True when the point lies in the quadrilateral of the four anchors; less-than is its
		/// negation, since C# requires the operators in pairs.
		/// </summary>
		public static bool operator >(PartialGrid grid, Point targetPt) =>
				CVTools.InTetragon(targetPt, grid[0], grid[1], grid[2], grid[3]);

		public static bool operator <(PartialGrid grid, Point targetPt) => !(grid > targetPt);
		/// <summary>
		/// Returns true when the global row ranges or the column ranges are disjoint, e.g. rows 0–3
		/// against 4–7; overlap on both axes gives false.
		/// </summary>
		public bool CollideWith(PartialGrid pg) => this.StartingRow > pg._EndingRow || this._EndingRow < pg.StartingRow || this.StartingCol > pg._EndingCol || this._EndingCol < pg.StartingCol;
		#endregion
		/// <summary>
		/// Cuts at cell column col: left keeps columns 0..col and right keeps col+1..end. A side
		/// that would be one column wide, at col 0 or NCol−2, comes back null; e.g. NCol 6 with col
		/// 2 gives columns 0–2 and 3–5.
		/// </summary>
		internal (PartialGrid? left, PartialGrid? right) VerticalSplit(int col) {
			if (this.NCol == 1) return (this, null);
			bool hexState = this.IsHex;
			// Hex stays off while children read the corner spots, then is restored; children
			// receive the original flag.
			this.IsHex = false;
			(PartialGrid? left, PartialGrid? right) cache = (col == 0 ? null: new PartialGrid(this, (0,0),(_NRow-1,col),hexState),
				col == this._NCol - 2?null:new PartialGrid(this,(0,col+1),(_NRow-1,_NCol-1),hexState)
				);
			this.IsHex=hexState;
			return cache;
		}
		/// <summary>
		/// Row counterpart of VerticalSplit: the first item holds rows 0..row and the second the
		/// rows below.
		/// </summary>
		internal (PartialGrid? left, PartialGrid? right) HorizontalSplit(int row) {
			if (this.NRow == 1) return (this, null);
			bool hexState = this.IsHex;
			this.IsHex = false;
			(PartialGrid? up, PartialGrid? bottom) cache = (row == 0? null: new PartialGrid(this, (0, 0), (row, this._NCol-1), hexState),
				row == this._NRow - 2?null:new PartialGrid(this, (row+1, 0), (this._NRow - 1, this._NCol-1), hexState)
				);
			this.IsHex = hexState;
			return cache;
		}
		/// <summary>
		/// This function split the grid into a middle part around column col and the parts to its left and right
		/// </summary>
		/// <param name="col">The colomn to split(vertical assesment)</param>
		internal (PartialGrid? mid, PartialGrid? left, PartialGrid? right) VerticalTriSplit(int col) {
			if (this.NCol == 1) return (this, null, null);
			bool hexState = this.IsHex;
			this.IsHex = false;
			// Col 1 snaps to 0 and col NCol−3 to NCol−2, so no side piece is one column wide. The
			// middle piece spans columns col..col+1; e.g. NCol 8 with col 3 gives 0–2, 3–4 and
			// 5–7.
			col =col==1?0: (col == this._NCol - 3 ? this._NCol - 2 : col);

			(PartialGrid? mid, PartialGrid? left, PartialGrid? right) cache = (
				new PartialGrid(this, (0, col), (_NRow - 1, col+1), hexState),
				col == 0 ? null : new PartialGrid(this, (0, 0), (_NRow - 1, col - 1), hexState),
				col == this._NCol - 2 ? null : new PartialGrid(this, (0, col + 2), (_NRow - 1, _NCol - 1), hexState)
				);
			this.IsHex = hexState;
			return cache;
		}
		internal (PartialGrid? mid,PartialGrid? up, PartialGrid? bottom) HorizontalTriSplit(int row) {
			if (this.NRow == 1) return (this, null,null);
			bool hexState = this.IsHex;
			this.IsHex = false;
			// Same snapping and layout as VerticalTriSplit, applied to rows.
			row = row == 1 ? 0 : (row == this._NRow - 3 ? this._NRow - 2 : row);

			(PartialGrid? mid, PartialGrid? up, PartialGrid? bottom) cache = (
				new PartialGrid(this, (row,0),(row+1,_NCol-1), hexState),
				row == 0? null: new PartialGrid(this, (0, 0), (row - 1, this._NCol - 1), hexState),
				row == this._NRow - 2?null:new PartialGrid(this, (row + 2, 0), (this._NRow - 1,this._NCol - 1), hexState)
				);
			this.IsHex = hexState;
			return cache;
		}
		public IEnumerable<PartialGrid> GridIsolate(int row, int col) {
			// Grids up to 4 × 4 are returned whole.
			if (NRow <= 4 && NCol <= 4) { yield return this; yield break; }
			(PartialGrid? mid, PartialGrid? left, PartialGrid? right) mlr = VerticalTriSplit(col);
			(PartialGrid? mid, PartialGrid? up, PartialGrid? bottom) mtb = mlr.mid.HorizontalTriSplit(row);
			// The column strip around col is cut by rows, so the last item is the cell block at
			// (row, col); any of the first four may be null.
			yield return mlr.left;
			yield return mlr.right;
			yield return mtb.up;
			yield return mtb.bottom;
			yield return mtb.mid;
			yield break;
		}
		public IEnumerable<PartialGrid> GridIsolate(Point pt) {
			// The cell row is found first, because locateCol searches inside that row band.
			int row = locateRow(pt);
			int col = locateCol(pt, row);
			return GridIsolate(row, col);
		}
		public IEnumerable<PartialGrid> GridSplit(Point pt) {
			int row = locateRow(pt);
			int col = locateCol(pt, row);
			return GridSplit(row, col);
		}
		/// <summary>
		/// Cuts the grid around cell (row, col) into up to four pieces, and yields null for pieces
		/// the splits drop.
		/// </summary>
		public IEnumerable<PartialGrid> GridSplit(int row, int col) {
			if (NRow == 2 && NCol == 2) { yield return this; yield break; }
			// Taken when the cell touches no border or is a corner cell; a cell on exactly one
			// border goes to the single-cut branch.
			if (!((col == 0 || col == _NCol - 2) ^ (row == 0 || row == _NRow-2))) {
				if (NRow <= 3 && NCol <= 3) { yield return this; yield break; }//No more intersection between two sides
				// A corner cell moves one cell inward on both axes before the cross cut; e.g. a 6
				// × 6 grid at (0,0) becomes (1,1), giving columns 0–1 and 2–5 crossed by rows 0–1
				// and 2–5.
				if (col == 0 || col == _NCol - 2) {
					col = (col == 0 ? 1 : (col == this._NCol - 2 ? this._NCol - 3 : col));
					row = (row == 0 ? 1 : (row == this._NRow - 2 ? this._NRow - 3 : row));
				}
                (PartialGrid? left, PartialGrid? right) sides = VerticalSplit(col);
                (PartialGrid? up, PartialGrid? bottom)? lside = sides.left?.HorizontalSplit(row);
                (PartialGrid? up, PartialGrid? bottom)? rside = sides.right?.HorizontalSplit(row);
                yield return lside?.up;
                yield return lside?.bottom;
                yield return rside?.up;
                yield return rside?.bottom;
            }
			else {
				//Single linkage line-cut operation
                (PartialGrid? pga, PartialGrid? pgb) tmp;
                // On a left or right border column the grid is cut by rows only; on a top or
                // bottom border row it is cut by columns only.
                if (col == 0 || col == this._NCol - 2) {
					//Vertically linked
					tmp = this.HorizontalSplit(row);
					yield return tmp.pga;
					yield return tmp.pgb;
				}
				else if (row == 0 || row == this._NRow-2) {
					//Horizontally linked
					tmp = this.VerticalSplit(col);
					yield return tmp.pga;
					yield return tmp.pgb;
				}
			}
		}
		#region Draw
		/// <summary>
		/// Draws the cached inner frame as plain 4-connected lines and ignores the arrow type.
		/// </summary>
		public void DrawFrame(Mat canvas, Scalar? color = null, int weight = 1) {
			color ??= Scalar.AliceBlue;
			foreach (var path in Frame)
			Cv2.Line(canvas, path.origin, path.target, (Scalar)color, weight, LineTypes.Link4);
		}
		public void DrawOutterFrame(Mat canvas, Scalar? color = null, int weight = 1,int fontWeight = 1, float xRatioCorrection = 1f, float yRatioCorrection = 1f) {
			color ??= Scalar.Lime;
			
			// Sides come straight from the anchors, not from the cached outer frame.
			Cv2.Line(canvas, this[0], this[2], (Scalar)color, weight, LineTypes.Link8, 0);
			Cv2.Line(canvas, this[0], this[3], (Scalar)color, weight, LineTypes.Link8, 0);
			Cv2.Line(canvas, this[2], this[1], (Scalar)color, weight, LineTypes.Link8, 0);
			Cv2.Line(canvas, this[3], this[1], (Scalar)color, weight, LineTypes.Link8, 0);
			// A fontWeight of 0 skips the labels, which show the global row and column at each
			// corner.
			if (fontWeight != 0) {
				string posPrint = $"({StartingRow},{StartingCol})";
				string posPrint2 = $"({EndingRow},{StartingCol})";
				string posPrint3 = $"({StartingRow},{EndingCol})";
				string posPrint4 = $"({EndingRow},{EndingCol})";
				Cv2.PutText(canvas, posPrint, this[0] + new Point(2, -6), HersheyFonts.HersheyScriptSimplex, 0.4, (Scalar)color, fontWeight);
				Cv2.PutText(canvas, posPrint2, this[2] + new Point(2, -6), HersheyFonts.HersheyScriptSimplex, 0.4, (Scalar)color, fontWeight);
				// Right-side labels move left about 7 pixels per character so the text ends near
				// the anchor, and 13 pixels down.
				Cv2.PutText(canvas, posPrint3, this[3] + new Point(0 - posPrint3.Length * 7, 13), HersheyFonts.HersheyScriptSimplex, 0.4, (Scalar)color, fontWeight);
				Cv2.PutText(canvas, posPrint4, this[1] + new Point(0 - posPrint4.Length * 7, 13), HersheyFonts.HersheyScriptSimplex, 0.4, (Scalar)color, fontWeight);
			}
		}
		/// <summary>
		/// Draws the anchors of the grid
		/// </summary>
		public void DrawAnchors(Mat canvas, Scalar? color = null, int weight = 2) {
			color ??= Scalar.LightPink;
			// Each anchor gets a 10 × 10 square, 5 pixels out on every side.
			Point weightLoc = new(5, 5);
			for (int i = 0; i < 4; i++)
				canvas.Rectangle(this[i]+weightLoc, this[i]-weightLoc, (Scalar)color, weight);
		}
		/// <summary>
		/// Spot 
		/// </summary>
		public void DrawSpots(Mat canvas, int size, Scalar? color = null, int weight = 1) {
			color ??= Scalar.LightSteelBlue;
			// Size is the circle radius.
			for (int i = 0; i < NRow; i++)
				for (int j = 0; j < NCol; j++)
					Cv2.Circle(canvas, this[i, j], size, (Scalar)color, weight);
		}
		/// <summary>
		/// Size gives the ellipse half-axes, drawn as a full 0–360 degree arc.
		/// </summary>
		public void DrawSpots(Mat canvas, Size size, Scalar? color = null, int weight = 1) {
			color ??= Scalar.LightSteelBlue;
			for (int i = 0; i < NRow; i++)
				for (int j = 0; j < NCol; j++)
					Cv2.Ellipse(canvas, this[i, j], size, 0.0, 0.0, 360.0, (Scalar)color, weight, LineTypes.Link4);
		}
		/// <summary>
		/// Yields spots lazily in row-major order, each truncated to int.
		/// </summary>
		public IEnumerable<Point> GetSpots() {
			for (int i = 0; i < NRow; i++)
				for (int j = 0; j < NCol; j++)
                    yield return this[i, j];
		}
		#endregion
	}
}
