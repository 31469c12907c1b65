/*
 * A scrollable, owner-drawn list control that holds CustomListItem objects, lets each item paint
 * itself into an off-screen bitmap, and raises selection, click, double-click and focus-handoff
 * events. Items come in through Add or Insert, and each one hooks its Changed event to
 * ListItemChanged, which can re-sort and re-lay out the list. UpdateLayout must run after any
 * change to the list, because it sets vScrollBar.Maximum to the last item index. The keyboard,
 * mouse, Select and paint code all use that value as the upper bound for valid indexes. The scroll
 * bar's Value is the index of the first item drawn, and hotIndex is the selected index that the
 * keyboard, mouse and list-editing paths share.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using LeagueTable;

namespace Pelvedor.Melvolio
{
    public class CustomListBox : Control, IAnimationControl
    {
        /// <summary>
        /// Back buffer for painting. It is null before the first layout, or after bitmap allocation
        /// fails, and OnPaint then draws straight to the screen.
        /// </summary>
        private Bitmap offScreen;
        /// <summary>
        /// Counts items, not pixels: Value is the first item drawn and Maximum is the last item
        /// index, as set by UpdateLayout.
        /// </summary>
        private readonly VScrollBar vScrollBar;
        private readonly List<CustomListItem> itemList;
        /// <summary>
        /// Number of items fully drawn in the last PaintForm pass; EnsureVisible uses it, and it
        /// stays 0 until something has been painted.
        /// </summary>
        private int visCount;
        private Font nameFont;
        private string helpText;
        private int row1 = 2;
        private int row2 = 14;
        private int row3 = 26;
        private int row4 = 38;
        private int column1;
        private int column2;
        private int column3;
        /// <summary>
        /// Vertical pixel offset of the first drawn item, shared by painting and both hit tests so
        /// that clicks land on the item painted there.
        /// </summary>
        private int _listTop;
        /// <summary>
        /// Size at the last OnResize layout; it lets OnResize skip relayout when the size has not
        /// really changed.
        /// </summary>
        private int width = 0;
        private int height = 0;
        /// <summary>
        /// When true, pressing Up on the first item or Down on the last raises LoseFocusUp or
        /// LoseFocusDown instead of wrapping round.
        /// </summary>
        private bool passFocusOn = false;
        private Color selectedFontColor;
        private Color unSelectedFontColor;
        private Brush selectedFontBrush;
        private Brush unSelectedFontBrush;
        private Pen borderPen;
        /// <summary>
        /// Static, so every instance shares the same pen and brush objects.
        /// </summary>
        public static Pen SeparatorPen = new Pen(Color.BlanchedAlmond);
        public static Brush GrayBrush = new SolidBrush(Color.DarkGray);
        /// <summary>
        /// Holds "keydown" or "keyup" for the last key event; OnKeyDown uses it to tell a held,
        /// repeating key from a fresh press.
        /// </summary>
        private string lastKey;
        /// <summary>
        /// Stays null until Sort(SortDirection) or SortByName picks an order, and later automatic
        /// re-sorts reuse it.
        /// </summary>
        private IComparer<CustomListItem> sortComparer;

        public CustomListBox()
        {
            Column2 = 32;
            Column1 = 2;
            vScrollBar = new VScrollBar();
            this.vScrollBar.Parent = this;
            vScrollBar.Visible = false;
            vScrollBar.SmallChange = 1;
            // Scrolling repaints at once through Refresh, so the drawn window follows the scroll
            // bar's Value.
            this.vScrollBar.ValueChanged += this.OnScrollValueChanged;
            _listTop = 0;
            // Index 0 with an empty list is harmless: SelectedItem checks the count and returns
            // null.
            hotIndex = 0;
            visCount = 0;
            itemList = new List<CustomListItem>();
            nameFont = Program.SmallBoldFont;
            ValueFont = Program.SmallItalicFont;
            showBackgroundBitmap = true;
            SelectedFontColor = Color.White;
            UnSelectedFontColor = Color.Black;
        }

        private bool freezeDisplay = false;

        /// <summary>
        /// When true, OnPaint reuses the off-screen image once it has been painted, and Add(item,
        /// true) skips its relayout.
        /// </summary>
        public bool FreezeDisplay
        {
            get { return freezeDisplay; }
            set { freezeDisplay = value; }
        }

        private bool showSeparators = false;

        public bool ShowSeparators
        {
            get { return showSeparators; }
            set { showSeparators = value; }
        }

        public bool PassFocusOn
        {
            get { return passFocusOn; }
            set { passFocusOn = value; }
        }

        private bool showBackgroundBitmap = false;

        public bool ShowBackgroundBitmap
        {
            get { return showBackgroundBitmap; }
            set { showBackgroundBitmap = value; }
        }

        /// <summary>
        /// Indexes at or past Count give null, which the hit-test loops use to stop; the lower
        /// bound is left to the list.
        /// </summary>
        public CustomListItem this[int index]
        {
            get
            {
                if (index < itemList.Count)
                {
                    return itemList[index];
                }
                return null;
            }
        }

        /// <summary>
        /// The live list itself; items added through it get no Changed subscription and no
        /// relayout, so call InvalidateList afterwards.
        /// </summary>
        public List<CustomListItem> Items
        {
            get { return itemList; }
        }

        public String EmptyMessage
        {
            get { return helpText; }
            set { helpText = value; }
        }

        private bool showNumbers = false;

        public bool ShowNumbers
        {
            get { return showNumbers; }
            set { showNumbers = value; }
        }

        protected Bitmap OffScreen
        {
            get { return offScreen; }
        }

        public VScrollBar VScrollBar
        {
            get { return vScrollBar; }
        }

        public Font NameFont
        {
            get { return nameFont; }
            set { nameFont = value; }
        }

        private Font valueFont;

        public Font ValueFont
        {
            get { return valueFont; }
            set { valueFont = value; }
        }

        public int ListTop
        {
            get { return _listTop; }
            set { _listTop = value; }
        }

        /// <summary>
        /// Sum of all item heights; for example three items of 40 px give 120. UpdateLayout
        /// compares this with Height to decide whether the scroll bar is needed.
        /// </summary>
        public int TotalItemHeight
        {
            get
            {
                int h = 0;
                foreach (CustomListItem item in itemList)
                {
                    h += item.Height;
                }
                return h;
            }
        }

        public int Column1
        {
            get { return column1; }
            set { column1 = value; }
        }

        public int Column2
        {
            get { return column2; }
            set { column2 = value; }
        }

        public int Column3
        {
            get { return column3; }
            set { column3 = value; }
        }

        public int Row1
        {
            get { return row1; }
            set { row1 = value; }
        }

        public int Row2
        {
            get { return row2; }
            set { row2 = value; }
        }

        public int Row3
        {
            get { return row3; }
            set { row3 = value; }
        }

        public int Row4
        {
            get { return row4; }
            set { row4 = value; }
        }

        private int hotIndex;

        /// <summary>
        /// The setter raises SelectedIndexChanged and repaints only when the value changes, and it
        /// does no range check; -1 is used for no selection. Insert, Remove and Sort write hotIndex
        /// directly so that no event fires when only the position of the item moves.
        /// </summary>
        public int SelectedIndex
        {
            get { return hotIndex; }
            set
            {
                if (hotIndex != value)
                {
                    hotIndex = value;
                    OnSelectedIndexChanged(EventArgs.Empty);
                    Invalidate();
                }
            }
        }

        public CustomListItem SelectedItem
        {
            get
            {
                if (hotIndex >= 0 && itemList.Count > hotIndex)
                {
                    return itemList[hotIndex];
                }
                return null;
            }

            // Finds the first item equal to value and selects its index; a value not in the list
            // leaves the selection unchanged.
            set
            {
                if (itemList.Contains(value))
                {
                    for (int x = 0; x < itemList.Count; x++)
                    {
                        if (itemList[x].Equals(value))
                        {
                            SelectedIndex = x;
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Color.Empty means no border. The getter reports Empty while there is no pen, and setting
        /// a new color disposes the old pen and makes a new one.
        /// </summary>
        public Color BorderColor
        {
            get
            {
                if (borderPen == null)
                {
                    return Color.Empty;
                }
                return borderPen.Color;
            }
            set
            {
                if (borderPen == null || borderPen.Color != value)
                {
                    if (borderPen != null)
                    {
                        borderPen.Dispose();
                        borderPen = null;
                    }

                    if (value != Color.Empty)
                    {
                        borderPen = new Pen(value);
                    }
                }
            }
        }

        public Color SelectedFontColor
        {
            get { return selectedFontColor; }
            // Changing the color disposes the cached brush, so SelectedFontBrush builds a new one
            // on its next use.
            set
            {
                if (selectedFontColor != value)
                {
                    selectedFontColor = value;
                    if (selectedFontBrush != null)
                    {
                        selectedFontBrush.Dispose();
                        selectedFontBrush = null;
                    }
                }
            }
        }

        /// <summary>
        /// Created lazily from the current color and kept until the color changes.
        /// </summary>
        public Brush SelectedFontBrush
        {
            get
            {
                if (selectedFontBrush == null)
                {
                    selectedFontBrush = new SolidBrush(selectedFontColor);
                }
                return selectedFontBrush;
            }
        }

        public Color UnSelectedFontColor
        {
            get { return unSelectedFontColor; }
            // Same pattern as SelectedFontColor: a new color drops the cached brush.
            set
            {
                if (unSelectedFontColor != value)
                {
                    unSelectedFontColor = value;
                    if (unSelectedFontBrush != null)
                    {
                        unSelectedFontBrush.Dispose();
                        unSelectedFontBrush = null;
                    }
                }
            }
        }

        public Brush UnSelectedFontBrush
        {
            get
            {
                if (unSelectedFontBrush == null)
                {
                    unSelectedFontBrush = new SolidBrush(unSelectedFontColor);
                }
                return unSelectedFontBrush;
            }
        }

        /// <summary>
        /// Down and Up move the selection through Select, which wraps round the ends, and Return
        /// raises ItemClick. For example, with 5 items Maximum is 4; a fresh Down at index 4 calls
        /// Select(5), and 5 % 5 selects index 0. A held Down repeats keydown without any keyup in
        /// between, so it stops at the last item.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Down:
                    // The focus handoff returns early, so neither base.OnKeyDown nor the lastKey
                    // update runs for this key.
                    if (passFocusOn && hotIndex >= vScrollBar.Maximum)
                    {
                        OnLoseFocusDown();
                        return;
                    }
                    if (hotIndex != vScrollBar.Maximum || lastKey != "keydown")
                    {
                        Select(hotIndex + 1);
                    }
                    break;
                case Keys.Up:
                    if (passFocusOn && hotIndex <= 0)
                    {
                        OnLoseFocusUp();
                        return;
                    }
                    if (hotIndex != 0 || lastKey != "keydown")
                    {
                        Select(hotIndex - 1);
                    }
                    break;
                case Keys.Return:
                    if (hotIndex >= 0 && itemList.Count > 0)
                    {
                        OnItemClick(itemList[hotIndex]);
                    }
                    break;
            }
            base.OnKeyDown(e);
            // Set after the switch, so the checks above always see the previous key event and not
            // this one.
            lastKey = "keydown";
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            lastKey = "keyup";
        }

        protected void OnLoseFocusUp()
        {
            if (OnLoseFocusUpHandler != null)
            {
                OnLoseFocusUpHandler(this, EventArgs.Empty);
            }
        }

        protected void OnLoseFocusDown()
        {
            if (OnLoseFocusDownHandler != null)
            {
                OnLoseFocusDownHandler(this, EventArgs.Empty);
            }
        }

        private Point lastMouseUp = new Point(0, 0);
        private int tickUp = 0;

        /// <summary>
        /// Detects a double-click by hand: two mouse-ups less than 500 ms apart whose Manhattan
        /// distance is under 100 px. For example, ups at (10,20) and then (30,50) 300 ms later give
        /// a distance of 20+30=50, so ItemDoubleClick fires for the item that the preceding
        /// mouse-down selected.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);

            if ((Math.Abs(lastMouseUp.Y - e.Y) + Math.Abs(lastMouseUp.X - e.X)) < 100 &&
                (Environment.TickCount - tickUp) < 500 &&
                SelectedIndex < itemList.Count && SelectedIndex >= 0)
            {
                OnItemDoubleClick(itemList[SelectedIndex]);
            }

            // The position and time of every mouse-up are stored, so a third quick tap also counts
            // as a double-click with the second.
            lastMouseUp.Y = e.Y;
            lastMouseUp.X = e.X;
            tickUp = Environment.TickCount;

        }

        /// <summary>
        /// Sequential layout so the struct matches the native point buffer that GetMouseMovePoints
        /// fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int x;
            public int y;
        }

        /// <summary>
        /// Native call in the Windows CE coredll.dll; GetCurrentMousePos divides the coordinates it
        /// returns by 4.
        /// </summary>
        [DllImport("coredll.dll")]
        public static extern bool GetMouseMovePoints(POINT[] pptBuf, int nBufPoints, ref int pnPointsRetrieved);

        /// <summary>
        /// Hit test: it walks from the first drawn item and adds item heights from _listTop until
        /// it finds the item that contains the click. For example, with _listTop 0, Value 3 and 40
        /// px items, y=90 passes items 3 and 4 (tops 0 and 40) and hits item 5 (top 80). A click
        /// below the last item runs i up to Count, and the range check rejects it.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            int i = vScrollBar.Value;
            int hitY = e.Y - ClientRectangle.Top;
            int top = _listTop;
            int x;
            for (x = vScrollBar.Value; x <= vScrollBar.Maximum && this[x] != null; x++)
            {
                if (hitY >= top && hitY < top + this[x].Height)
                {
                    break;
                }
                top += this[x].Height;
                i += 1;
            }
            if (i >= 0 && i <= vScrollBar.Maximum && i < itemList.Count)
            {
                // A tap on the item that is already selected raises ItemClick; a tap on any other
                // item only selects it.
                if (SelectedIndex == i)
                {
                    OnItemClick(itemList[i]);
                    return;
                }

                SelectedIndex = i;
            }
        }

        /// <summary>
        /// Custom accessors keep the delegates in the private fields, which the protected On...
        /// methods then invoke.
        /// </summary>
        public event EventHandler SelectedIndexChanged { add { OnSelectedIndexChangedHandler += value; } remove { OnSelectedIndexChangedHandler -= value; } }

        public event EventHandler<ItemClickEventArgs> ItemClick { add { OnItemClickHandler += value; } remove { OnItemClickHandler -= value; } }

        public event EventHandler<ItemClickEventArgs> ItemDoubleClick { add { OnItemDoubleClickHandler += value; } remove { OnItemDoubleClickHandler -= value; } }

        public event EventHandler LoseFocusUp { add { OnLoseFocusUpHandler += value; } remove { OnLoseFocusUpHandler -= value; } }
        public event EventHandler LoseFocusDown { add { OnLoseFocusDownHandler += value; } remove { OnLoseFocusDownHandler -= value; } }

        protected void OnItemClick(CustomListItem itm)
        {
            if (OnItemClickHandler != null)
            {
                OnItemClickHandler(this, new ItemClickEventArgs(itm));
            }
        }

        /// <summary>
        /// The index is checked against vScrollBar.Maximum, which is Count-1 after UpdateLayout,
        /// and the list must be non-empty.
        /// </summary>
        protected void ClickItemAt(int index)
        {
            if (index >= 0 && index <= vScrollBar.Maximum && Items.Count > 0)
            {
                OnItemClick(itemList[index]);
            }
        }

        protected void OnItemDoubleClick(CustomListItem itm)
        {
            if (OnItemDoubleClickHandler != null)
            {
                OnItemDoubleClickHandler(this, new ItemClickEventArgs(itm));
            }
        }

        /// <summary>
        /// Docks the scroll bar along the right edge at full height and lays out again only when
        /// the width or height really changed.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            if (width != Width || height != Height)
            {
                vScrollBar.Bounds = new Rectangle(Width - vScrollBar.Width, 0, vScrollBar.Width, Height);
                UpdateLayout();
                width = Width;
                height = Height;
            }
            base.OnResize(e);
        }

        private DateTime lastSortTime = DateTime.MinValue;

        protected virtual void OnSelectedIndexChanged(EventArgs e)
        {
            if (OnSelectedIndexChangedHandler != null)
            {
                OnSelectedIndexChangedHandler(this, e);
            }
        }

        /// <summary>
        /// Left empty because PaintForm draws the whole background itself; skipping the erase
        /// avoids flicker.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {

        }

        /// <summary>
        /// Paints into offScreen and then copies it to the screen in one step. Under FreezeDisplay
        /// the bitmap is repainted only while freshPaint is false, which happens after UpdateLayout
        /// creates a new bitmap.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {

            if (offScreen != null)
            {
                if (!FreezeDisplay || !freshPaint)
                {
                    using (Graphics gr = Graphics.FromImage(offScreen))
                    {
                        PaintForm(gr);
                    }
                    freshPaint = true;

                }
                e.Graphics.DrawImage(offScreen, 0, 0);
            }
            else
            {
                PaintForm(e.Graphics);
            }

        }

        /// <summary>
        /// Repaints because PaintForm draws the border only while the control has focus.
        /// </summary>
        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            Invalidate();
        }

        #region Public methods

        /// <summary>
        /// Assigning -1 raises SelectedIndexChanged unless the selection was already -1.
        /// </summary>
        public void Clear()
        {
            itemList.Clear();
            UpdateLayout();
            SelectedIndex = -1;
            Invalidate();
        }

        /// <summary>
        /// Every element must be a CustomListItem, or the foreach cast throws. Relayout runs once
        /// after the whole batch, and then the last item is selected; an empty collection changes
        /// nothing.
        /// </summary>
        public void Add(ICollection itmLst)
        {
            if (itmLst.Count > 0)
            {
                foreach (CustomListItem itm in itmLst)
                {
                    this.Add(itm, false);
                }

                UpdateLayout();
                this.SelectedIndex = itemList.Count - 1;
                Invalidate();
            }

        }
        /// <summary>
        /// Items already in the list, judged by Contains and Equals, are ignored. With performCheck
        /// false, the caller must run UpdateLayout itself.
        /// </summary>
        public void Add(CustomListItem itm, bool performCheck)
        {
            if (!itemList.Contains(itm))
            {
                itemList.Add(itm);
                // From here on, changes to the item reach ListItemChanged, which may re-sort the
                // list.
                itm.Changed += ListItemChanged;
                if (performCheck && !FreezeDisplay)
                {
                    InvalidateList();
                }
            }
        }

        public void Add(CustomListItem itm)
        {
            Add(itm, true);
        }

        /// <summary>
        /// Duplicates are ignored. The list is laid out again before the selection is adjusted, so
        /// that Maximum already includes the new item.
        /// </summary>
        public void Insert(int index, CustomListItem itm)
        {
            if (!itemList.Contains(itm))
            {
                itemList.Insert(index, itm);
                itm.Changed += ListItemChanged;
                UpdateLayout();
                // The inserted item is selected only when nothing was selected before; an item
                // inserted at or above the selection moves the selection down with its item.
                if (hotIndex < 0)
                {
                    SelectedIndex = index;
                }
                else if (index <= hotIndex)
                {
                    hotIndex++;
                }

                Invalidate();
            }

        }

        /// <summary>
        /// A negative index does nothing. When the first item is removed while it is selected,
        /// hotIndex stays 0 and now points at the next item (or at nothing if the list is empty),
        /// and no SelectedIndexChanged is raised.
        /// </summary>
        public void Remove(int index)
        {
            if (index >= 0)
            {
                itemList.RemoveAt(index);
                // Removing the selected item selects the one before it, except when it was the
                // first item. Removing an item above the selection keeps the same item selected.
                if (hotIndex == index && index > 0)
                {
                    SelectedIndex = index - 1;
                }
                else if (hotIndex > index)
                {
                    hotIndex--;
                }
                UpdateLayout();
                Invalidate();
            }

        }

        /// <summary>
        /// Signature used to marshal ListItemChanged onto the UI thread.
        /// </summary>
        private delegate void ItemChangedDelegate(CustomListItem itm);

        /// <summary>
        /// Can be raised from another thread, so it re-enters itself through Invoke, which runs
        /// synchronously on the control's thread. An ObjectDisposedException from a control that is
        /// already disposed is swallowed, so late item changes do nothing.
        /// </summary>
        private void ListItemChanged(CustomListItem itm)
        {
            try
            {
                if (this.InvokeRequired)
                {
                    this.Invoke(new ItemChangedDelegate(ListItemChanged), new object[] { itm });
                }
                else
                {
                    DateTime tm = Program.MelvolioTime;
                    // Re-sorting happens at most once every 5 seconds by Program.MelvolioTime. A
                    // change inside that window is dropped, not queued, so the order can lag until
                    // a later change.
                    if ((tm - lastSortTime).TotalSeconds > 5)
                    {
                        lastSortTime = tm;
                        Sort();
                        InvalidateList();
                    }
                }
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Relayout followed by a deferred repaint; call it after changing Items directly.
        /// </summary>
        public void InvalidateList()
        {
            UpdateLayout();
            Invalidate();
        }

        /// <summary>
        /// Scrolls only when needed. An index above the window becomes the top item. An index below
        /// the window becomes the bottom item, with the number of items that fit counted backwards
        /// from it.
        /// </summary>
        public void EnsureVisible(int index)
        {
            if (visCount > 0)
            {
                if (index < vScrollBar.Value)
                {
                    vScrollBar.Value = index;
                    Refresh();
                }
                else if (index >= vScrollBar.Value + visCount)
                {
                    // Walks back from index, subtracting item heights from Height until the
                    // remainder is no longer above the control's Top. For example, with Top 0,
                    // Height 190 and 40 px items, the remainders are 150, 110, 70, 30 and -10, so
                    // i is 5 and drops to 4 because of the overshoot, and Value becomes index-3.
                    // With Height 200 the last remainder is exactly 0, so i stays 5.
                    int height = Height;
                    int i = 0;
                    while (height > Top &&
                        index - i >= 0)
                    {
                        height -= this[index - i].Height;
                        i++;
                    }
                    if (height < 0)
                    {
                        i--;
                    }
                    if (i > 0)
                    {
                        vScrollBar.LargeChange = i;
                        vScrollBar.Value = index - i + 1;
                    }
                    else
                    {
                        vScrollBar.Value = index;
                    }
                    Refresh();
                }
            }
            else if (index <= vScrollBar.Maximum)
            {
                vScrollBar.Value = index;
                Refresh();
            }
        }

        public void EnsureSelectionVisible()
        {
            EnsureVisible(hotIndex);
        }

        public void SelectTop()
        {
            Select(0);
        }

        /// <summary>
        /// Wraps out-of-range indexes when there are at least two items. With Maximum 4, -1 becomes
        /// -1+5=4 and 5 becomes 5%5=0. With one item Maximum is 0, so there is no wrap and -1 fails
        /// the range check. Count&gt;0 guards the empty list, where Maximum is also 0.
        /// </summary>
        public void Select(int index)
        {
            if (vScrollBar.Maximum > 0)
            {
                if (index < 0)
                {
                    index += vScrollBar.Maximum + 1;
                }
                index %= vScrollBar.Maximum + 1;
            }
            if (index >= vScrollBar.Minimum && index <= vScrollBar.Maximum && Items.Count > 0)
            {
                this.SelectedIndex = index;
                EnsureVisible(index);
            }
        }

        /// <summary>
        /// Selects and scrolls to the first item whose Row1 matches, ignoring case with invariant
        /// culture; with no match the selection stays unchanged.
        /// </summary>
        public void Select(string row)
        {
            int idx = 0;
            foreach (CustomListItem itm in itemList)
            {
                if (itm.Row1.Equals(row, StringComparison.InvariantCultureIgnoreCase))
                {
                    this.SelectedIndex = idx;
                    EnsureVisible(idx);
                    break;
                }
                idx++;
            }

        }

        /// <summary>
        /// Takes the first of up to three buffered points and divides it by 4. If the native call
        /// fails it returns (0,0), and the caller still converts that point with PointToClient.
        /// </summary>
        private static Point GetCurrentMousePos()
        {
            Point pos = new Point(0, 0);

            POINT[] mousePt = new POINT[3];
            int ptReturnedCount = 0;
            if (CustomListBox.GetMouseMovePoints(mousePt, mousePt.Length, ref ptReturnedCount))
            {
                pos.X = mousePt[0].x / 4;
                pos.Y = mousePt[0].y / 4;
            }
            return pos;
        }

        /// <summary>
        /// The same hit test as OnMouseDown, but it only selects and never raises ItemClick.
        /// </summary>
        public void SelectItemAtCurrentMousePos()
        {
            Point mouseScreenPos = CustomListBox.GetCurrentMousePos();

            Point pos = PointToClient(mouseScreenPos);
            int i = vScrollBar.Value;
            int hitY = pos.Y - ClientRectangle.Top;
            int top = _listTop;
            int x;
            for (x = vScrollBar.Value; x <= vScrollBar.Maximum && this[x] != null; x++)
            {
                if (hitY >= top && hitY < top + this[x].Height)
                {
                    break;
                }
                top += this[x].Height;
                i += 1;
            }
            if (i >= 0 && i <= vScrollBar.Maximum && i < itemList.Count)
            {
                SelectedIndex = i;
            }
        }

        /// <summary>
        /// Lets a parent form pass its own key presses to this list.
        /// </summary>
        public void HandleKeyDown(KeyEventArgs e)
        {
            OnKeyDown(e);
        }

        public void Sort()
        {
            // Does nothing until Sort(SortDirection) or SortByName has set a comparer.
            // List<T>.Sort is unstable, so equal items may swap places. The selection follows
            // its item.
            if (sortComparer != null)
            {
                CustomListItem selected = SelectedItem;
                itemList.Sort(sortComparer);
                if (selected != null)
                {
                    // Written directly, so SelectedIndexChanged is not raised just because the
                    // selected item moved during the sort.
                    hotIndex = itemList.IndexOf(selected);
                }
            }
        }

        public enum SortDirection
        {
            Ascending,
            Descending
        }

        /// <summary>
        /// Orders by Date. A null item, or a NullReferenceException while comparing, counts as
        /// equal, so the sort goes on instead of failing.
        /// </summary>
        public class ListItemAscComparer : IComparer<CustomListItem>
        {
            #region IComparer<CustomListItem> Members

            int IComparer<CustomListItem>.Compare(CustomListItem obj1, CustomListItem obj2)
            {
                if (obj1 == null || obj2 == null)
                {
                    return 0;
                }

                int compare;

                try
                {
                    compare = obj1.Date.CompareTo(obj2.Date);
                }
                catch (NullReferenceException)
                {
                    compare = 0;
                }

                return compare;
            }

            #endregion
        }

        public class ListItemDescComparer : IComparer<CustomListItem>
        {
            #region IComparer<CustomListItem> Members

            int IComparer<CustomListItem>.Compare(CustomListItem obj1, CustomListItem obj2)
            {
                if (obj1 == null || obj2 == null)
                {
                    return 0;
                }

                int compare;

                try
                {
                    // Negating the result reverses the ascending order.
                    compare = -(obj1.Date.CompareTo(obj2.Date));
                }
                catch (NullReferenceException)
                {
                    compare = 0;
                }

                return compare;

            }

            #endregion
        }

        /// <summary>
        /// Orders by Row1 with String.CompareTo, which is culture-sensitive; null values are
        /// handled as in the date comparers.
        /// </summary>
        public class ListItemNameAscComparer : IComparer<CustomListItem>
        {
            #region IComparer<CustomListItem> Members

            int IComparer<CustomListItem>.Compare(CustomListItem obj1, CustomListItem obj2)
            {
                if (obj1 == null || obj2 == null)
                {
                    return 0;
                }

                int compare;

                try
                {
                    compare = obj1.Row1.CompareTo(obj2.Row1);
                }
                catch (NullReferenceException)
                {
                    compare = 0;
                }

                return compare;
            }

            #endregion
        }

        public class ListItemNameDescComparer : IComparer<CustomListItem>
        {
            #region IComparer<CustomListItem> Members

            int IComparer<CustomListItem>.Compare(CustomListItem obj1, CustomListItem obj2)
            {
                if (obj1 == null || obj2 == null)
                {
                    return 0;
                }

                int compare;

                try
                {
                    compare = -(obj1.Row1.CompareTo(obj2.Row1));
                }
                catch (NullReferenceException)
                {
                    compare = 0;
                }

                return compare;

            }

            #endregion
        }

        #endregion


        /// <summary>
        /// Keeps the comparer for later automatic re-sorts from ListItemChanged as well as sorting
        /// now.
        /// </summary>
        public void Sort(SortDirection dir)
        {
            if (dir== SortDirection.Descending)
            {
                this.sortComparer = new ListItemDescComparer();
                Sort();
            }
            else
            {
                this.sortComparer = new ListItemAscComparer();
                Sort();
            }
        }

        public void SortByName(SortDirection dir)
        {
            if (dir == SortDirection.Descending)
            {
                this.sortComparer = new ListItemNameDescComparer();
                Sort();
            }
            else
            {
                this.sortComparer = new ListItemNameAscComparer();
                Sort();
            }
        }

        /// <summary>
        /// Shows the scroll bar only when the items are taller than the control, and then makes the
        /// bitmap narrower by the scroll bar's width. LargeChange is Height/40 in that case, so 200
        /// px gives 5; otherwise it is the item count. A bitmap is replaced only when its size
        /// differs, and freshPaint is cleared so that a frozen display still paints the new bitmap
        /// once.
        /// </summary>
        protected void UpdateLayout()
        {
            int totalHeight = TotalItemHeight;
            try
            {
                if (totalHeight > Height)
                {
                    vScrollBar.Visible = true;
                    vScrollBar.LargeChange = Height / 40;
                    if (offScreen == null ||
                        (offScreen.Width != ClientSize.Width - vScrollBar.Width ||
                        offScreen.Height != ClientSize.Height))
                    {
                        if (offScreen != null)
                        {
                            offScreen.Dispose();
                        }
                        offScreen = new Bitmap(
                            ClientSize.Width - vScrollBar.Width,
                            ClientSize.Height);
                        freshPaint = false;
                    }
                }
                else
                {
                    vScrollBar.Visible = false;
                    vScrollBar.LargeChange = itemList.Count;
                    if (offScreen == null ||
                        (offScreen.Width != ClientSize.Width ||
                        offScreen.Height != ClientSize.Height))
                    {
                        if (offScreen != null)
                        {
                            offScreen.Dispose();
                        }
                        offScreen = new Bitmap(
                            ClientSize.Width,
                            ClientSize.Height);
                        freshPaint = false;
                    }
                }
            }
            catch (OutOfMemoryException)
            {
                // After an OutOfMemoryException, painting falls back to drawing straight onto the
                // screen graphics.
                offScreen = null;
            }
            // Maximum is always Count-1, or 0 for an empty list. Index 0 then passes the range
            // checks, so callers also test that the list is non-empty.
            if (itemList.Count > 0)
            {
                vScrollBar.Maximum = itemList.Count - 1;
            }
            else
            {
                vScrollBar.Maximum =
                   vScrollBar.Minimum = 0;
            }
        }

        /// <summary>
        /// Repaints at once so the drawn items track the scroll thumb.
        /// </summary>
        protected void OnScrollValueChanged(object sender, EventArgs e)
        {
            Refresh();
        }


        /// <summary>
        /// Draws the background, then the items from the scroll bar's Value down, each in a
        /// rectangle as wide as the client area minus any visible scroll bar. visCount counts only
        /// items whose bottom fits: with 200 px and 40 px items, five items reach exactly 200 and
        /// count; the sixth reaches 240 and is drawn cut off but not counted. Any drawing exception
        /// is traced and does not leave this method.
        /// </summary>
        protected virtual void PaintForm(Graphics gr)
        {
            BackgroundBitmap.DrawHooBackground(gr, this);
            int top = _listTop;
            try
            {
                visCount = 0;
                if (itemList.Count > 0)
                {
                    int x;
                    for (x = vScrollBar.Value; x <= vScrollBar.Maximum; x++)
                    {
                        // this[x] is never null here because x runs only up to Maximum, which is
                        // Count-1.
                        this[x].Paint(gr, this, x, x == SelectedIndex, new Rectangle(
                            0, top, ClientSize.Width - (vScrollBar.Visible ? vScrollBar.Width : 0), this[x].Height));
                        top += this[x].Height;
                        // A separator goes below each item except the last one.
                        if (ShowSeparators && x < vScrollBar.Maximum)
                        {
                            gr.DrawLine(SeparatorPen, 0, top, ClientSize.Width, top);
                        }
                        visCount++;
                        if (offScreen != null)
                        {
                            if (top > offScreen.Height)
                            {
                                visCount--;
                                break;
                            }
                        }
                        else if (top > this.ClientSize.Height)
                        {
                            visCount--;
                            break;
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(helpText))
                {
                    Rectangle rc = new Rectangle(4, top, ClientSize.Width - 8, ClientSize.Height);
                    DeviceInfo.fillAndOutlineText(gr, helpText, nameFont, GrayBrush, rc);
                }

                if (Focused && borderPen != null)
                {
                    gr.DrawRectangle(borderPen, 0, 0, ClientSize.Width, ClientSize.Height - 1);
                }
            }
            catch (Exception caught)
            {
                Trace.Write("Exception while drawing listbox {0}", caught);
            }
        }

        /// <summary>
        /// Picks a light or dark system color from the sum of the channels. For example,
        /// (200,50,10) sums to 260, which gives ControlLight, and (100,100,50) sums to 250, which
        /// gives ControlDark. Color.Empty gives Black.
        /// </summary>
        protected static Color GetContrastingColor(Color bgColor)
        {
            if (bgColor.Equals(Color.Empty))
            {
                return Color.Black;
            }
            int total = (bgColor.R + bgColor.G + bgColor.B);
            if (total > 256)
            {
                return SystemColors.ControlLight;
            }
            return SystemColors.ControlDark;
        }

        private EventHandler OnSelectedIndexChangedHandler;
        private EventHandler<ItemClickEventArgs> OnItemClickHandler;
        private EventHandler<ItemClickEventArgs> OnItemDoubleClickHandler;

        private EventHandler OnLoseFocusUpHandler;
        private EventHandler OnLoseFocusDownHandler;
        /// <summary>
        /// True once offScreen has been painted at its current size; UpdateLayout sets it false
        /// whenever it creates a new bitmap.
        /// </summary>
        private bool freshPaint;
        #region IAnimationControl Members

        /// <summary>
        /// The IAnimationControl members pass straight through to the matching Control members.
        /// </summary>
        int IAnimationControl.Left
        {
            get { return Left; }
            set { Left = value; }
        }

        int IAnimationControl.Right
        {
            get { return this.Right; }
        }

        bool IAnimationControl.Visible
        {
            get { return Visible; }
            set { Visible = value; }
        }

        /// <summary>
        /// Returns the result of Control.Focus, so the caller learns whether focus was actually
        /// taken.
        /// </summary>
        bool IAnimationControl.Focus()
        {
            return base.Focus();
        }

        int IAnimationControl.Width
        {
            get { return Width; }
        }

        #endregion
    }
}
