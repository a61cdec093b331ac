using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Lanvaria.Core.Common;
using Lanvaria.Core.Scan;

namespace Lanvaria.App.Controls;

/// <summary>
/// Squarified treemap of one folder's children: area = size, colour = kind (directory or file).
/// Click drills in, right-click opens the item menu, arrows move focus. Directories large enough
/// show their own children one level deep.
/// </summary>
public sealed class TreemapControl : FrameworkElement
{
    private const double SeparatorThickness = 1;
    private const double RingThickness = 2;
    private const int DirectoryColors = 5;
    private const int FileColor = 6;
    // Entries laid out per nested block at most.
    private const int MaxNestedItems = 400;

    public static readonly DependencyProperty ItemsProperty = DependencyProperty.Register(
        nameof(Items), typeof(IReadOnlyList<TreemapItem>), typeof(TreemapControl),
        new FrameworkPropertyMetadata(null, (d, _) => ((TreemapControl)d).Relayout(resetFocus: true)));

    public static readonly DependencyProperty ParentNameProperty = DependencyProperty.Register(
        nameof(ParentName), typeof(string), typeof(TreemapControl), new PropertyMetadata(""));

    public static readonly DependencyProperty ParentSizeProperty = DependencyProperty.Register(
        nameof(ParentSize), typeof(long), typeof(TreemapControl), new PropertyMetadata(0L));

    public static readonly DependencyProperty DescendCommandProperty = DependencyProperty.Register(
        nameof(DescendCommand), typeof(System.Windows.Input.ICommand), typeof(TreemapControl));

    public static readonly DependencyProperty ClimbCommandProperty = DependencyProperty.Register(
        nameof(ClimbCommand), typeof(System.Windows.Input.ICommand), typeof(TreemapControl));

    private static DependencyProperty RenderProperty(string name, Type type) =>
        DependencyProperty.Register(name, type, typeof(TreemapControl),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    private static DependencyProperty LayoutProperty(string name) =>
        DependencyProperty.Register(name, typeof(double), typeof(TreemapControl),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

    // Dynamic resources: the control subscribes to palette changes on its own.
    private static readonly DependencyProperty PaletteProbeProperty = RenderProperty("PaletteProbe", typeof(Brush));
    private static readonly DependencyProperty LabelBrushProperty = RenderProperty("LabelBrush", typeof(Brush));
    private static readonly DependencyProperty AccentBrushProperty = RenderProperty("AccentBrush", typeof(Brush));
    private static readonly DependencyProperty BackgroundBrushProperty = RenderProperty("BackgroundBrush", typeof(Brush));
    private static readonly DependencyProperty FontProperty = RenderProperty("Font", typeof(FontFamily));

    // Layout metrics from the theme; a change to them relayouts (see OnPropertyChanged).
    private static readonly DependencyProperty NameSizeProperty = LayoutProperty("NameSize");
    private static readonly DependencyProperty DetailSizeProperty = LayoutProperty("DetailSize");
    private static readonly DependencyProperty NameLineProperty = LayoutProperty("NameLine");
    private static readonly DependencyProperty DetailLineProperty = LayoutProperty("DetailLine");
    private static readonly DependencyProperty GapProperty = LayoutProperty("Gap");
    private static readonly DependencyProperty NestMinProperty = LayoutProperty("NestMin");

    public TreemapControl()
    {
        // Focusable is needed for the arrow keys. The system focus visual is removed because the
        // control draws its own ring.
        Focusable = true;
        FocusVisualStyle = null;
        ClipToBounds = true;
        SnapsToDevicePixels = true;
        SetResourceReference(PaletteProbeProperty, "Treemap.1");
        SetResourceReference(LabelBrushProperty, "Label.Primary");
        SetResourceReference(AccentBrushProperty, "Accent");
        SetResourceReference(BackgroundBrushProperty, "Bg.Content");
        SetResourceReference(FontProperty, "Font.Ui");
        SetResourceReference(NameSizeProperty, "Text.Callout.Size");
        SetResourceReference(DetailSizeProperty, "Text.Footnote.Size");
        SetResourceReference(NameLineProperty, "Text.Callout.LineHeight");
        SetResourceReference(DetailLineProperty, "Text.Footnote.LineHeight");
        SetResourceReference(GapProperty, "Space.1");
        SetResourceReference(NestMinProperty, "Row.HeightTall");
        BuildTip();

        // A static event would keep the control alive, so the subscription lasts only while the
        // control is loaded.
        Loaded += (_, _) => SystemParameters.StaticPropertyChanged += OnSystemParameterChanged;
        Unloaded += (_, _) =>
        {
            SystemParameters.StaticPropertyChanged -= OnSystemParameterChanged;
            CloseTip();
        };
    }

    public IReadOnlyList<TreemapItem>? Items { get => (IReadOnlyList<TreemapItem>?)GetValue(ItemsProperty); set => SetValue(ItemsProperty, value); }
    public string ParentName { get => (string)GetValue(ParentNameProperty)!; set => SetValue(ParentNameProperty, value); }
    public long ParentSize { get => (long)GetValue(ParentSizeProperty)!; set => SetValue(ParentSizeProperty, value); }
    public System.Windows.Input.ICommand? DescendCommand { get => (System.Windows.Input.ICommand?)GetValue(DescendCommandProperty); set => SetValue(DescendCommandProperty, value); }
    public System.Windows.Input.ICommand? ClimbCommand { get => (System.Windows.Input.ICommand?)GetValue(ClimbCommandProperty); set => SetValue(ClimbCommandProperty, value); }

    /// <summary>
    /// Set in OnContextMenuOpening. It is null when the menu was suppressed.
    /// </summary>
    public TreemapItem? ContextItem { get; private set; }
    public Rect ContextRect { get; private set; }

    // Layout values after resource lookup: 0 while the resource is missing or not a finite number.
    private double Res(DependencyProperty p) => GetValue(p) is double v && double.IsFinite(v) ? v : 0;

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        // A resize keeps the focused index, while a new Items list resets it to 0.
        Relayout(resetFocus: false);
    }

    // A child laid out inside a depth-1 directory block.
    private sealed record Nested(TreemapItem Item, Rect Rect);

    // A top-level block: its bounds, its colour and, when the folder is big enough, its own children.
    private sealed record Cell(TreemapItem Item, Rect Rect, int Color, IReadOnlyList<Nested> Children);

    private readonly List<Cell> _cells = new();
    // Selection is a single index (it drives keyboard focus and the context menu), separate from
    // the hover index below.
    private int _focus = 0;
    private int _hover = -1;
    // Keyboard focus gets its ring only on keyboard input.
    private bool _showFocus;
    // Where the tip should put its top-left corner: near the cursor.
    private Point _pointer;

    private readonly Popup _tip = new()
    {
        Placement = PlacementMode.Relative,
        AllowsTransparency = true,
        IsHitTestVisible = false,
        Focusable = false,
    };
    private readonly TextBlock _tipText = new();
    private readonly DispatcherTimer _tipTimer = new();

    private void Relayout(bool resetFocus)
    {
        _cells.Clear();
        // Cells are rebuilt below: a stale hover index could point at the wrong item now.
        _hover = -1;
        if (resetFocus) _focus = 0;

        var items = Items;
        double width = ActualWidth, height = ActualHeight;
        // No layout without items or inside a collapsed tab.
        if (items is not null && items.Count > 0 && width > 0 && height > 0)
        {
            // Directories take the palette's colours in turn; files share one colour.
            var dirIndex = 0;
            var turn = new Dictionary<TreemapItem, int>(ReferenceEqualityComparer.Instance);
            // Directories cycle through colours 1 to 5 in input order (the sixth directory gets 1
            // again) and files take 6. Keying by reference ties each colour to the item instance,
            // whatever order Squarify returns the cells in.
            foreach (var it in items) turn[it] = it.IsDirectory ? dirIndex++ % DirectoryColors + 1 : FileColor;

            double gap = Res(GapProperty), pad = Res(NestMinProperty) * 2, headerH = Res(NameLineProperty) + gap;
            foreach (var cell in Treemap.Squarify(items.Select(i => (i, (double)i.Size)).ToList(), width, height))
            {
                var r = new Rect(cell.X, cell.Y, cell.W, cell.H);
                IReadOnlyList<Nested> children = Array.Empty<Nested>();
                // Nesting needs both sides to be at least twice NestMin. With NestMin 40, only
                // blocks of 80 by 80 or more show children.
                if (cell.Item.Directory is { } dir && cell.W >= pad && cell.H >= pad)
                {
                    // Children go below the header line, inset by the gap on the other sides.
                    var inner = new Rect(cell.X + gap, cell.Y + headerH,
                        Math.Max(0, cell.W - 2 * gap), Math.Max(0, cell.H - headerH - gap));
                    var childItems = TreemapItem.Limit(TreemapItem.ChildrenOf(dir), MaxNestedItems);
                    // Squarify places children relative to the inner area, so each one is shifted
                    // by the inner origin.
                    children = Treemap.Squarify(childItems.Select(i => (i, (double)i.Size)).ToList(), inner.Width, inner.Height)
                        .Select(n => new Nested(n.Item, new Rect(inner.X + n.X, inner.Y + n.Y, n.W, n.H)))
                        .ToList();
                }
                _cells.Add(new Cell(cell.Item, r, turn[cell.Item], children));
            }
        }
        // With no cells this clamps to 0. Math.Max keeps the upper bound at or above the lower
        // one, because Math.Clamp throws when min exceeds max.
        _focus = Math.Clamp(_focus, 0, Math.Max(0, _cells.Count - 1));
        UpdateToolTip();
        InvalidateVisual();
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == NameSizeProperty || e.Property == NameLineProperty || e.Property == GapProperty || e.Property == NestMinProperty || e.Property == DetailLineProperty)
        {
            Relayout(resetFocus: false);
        }
    }

    // Inside its own palette — never a system brush: the token is the contrast guarantee.
    private Brush? Fill(int color) =>
        SystemParameters.HighContrast ? TryFindResource("Bg.Elevated") as Brush
                                      : TryFindResource($"Treemap.{color}") as Brush;

    protected override void OnRender(DrawingContext dc)
    {
        var background = (Brush)GetValue(BackgroundBrushProperty);
        var labelBrush = (Brush?)GetValue(LabelBrushProperty);
        // Filling the whole surface first also makes the space between blocks hit-testable.
        dc.DrawRectangle(background, null, new Rect(RenderSize));
        // Blocks wait until the label brush resolves.
        if (_cells.Count == 0 || labelBrush is null) return;

        // The separator pen uses the background brush, so neighbouring blocks look split by a line
        // of background.
        var gap = new Pen(background, SeparatorThickness);
        gap.Freeze();
        double pad = Res(GapProperty), dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        for (var i = 0; i < _cells.Count; i++)
        {
            var c = _cells[i];
            var fill = Fill(c.Color);
            dc.DrawRectangle(fill, gap, c.Rect);
            // One level deep: directories stay boxes, which also keeps the count bounded.
            foreach (var n in c.Children)
            {
                // Children thinner than the ring thickness are not drawn at all.
                if (n.Rect.Width < RingThickness || n.Rect.Height < RingThickness) continue;
                dc.DrawRectangle(fill, gap, n.Rect);
                if (!n.Item.IsRemainder) DrawLabel(dc, n.Item, n.Rect, labelBrush, pad, dpi, small: true);
            }

            // With children the label stays in the header strip on one line; without them the
            // name gets the block's full area and, if it fits, the size below or beside it.
            var header = c.Children.Count > 0
                ? new Rect(c.Rect.X, c.Rect.Y, c.Rect.Width, Res(NameLineProperty) + pad)
                : c.Rect;
            // With children, the label is kept to one line so it does not spill into the nested
            // blocks.
            DrawLabel(dc, c.Item, header, labelBrush, pad, dpi, small: false, singleLine: c.Children.Count > 0);
        }

        // The keyboard focus ring is shown only on keyboard input; hover marks the pointed block,
        // except the one already carrying the focus ring.
        bool showRing = IsKeyboardFocused && _showFocus;
        // When the focus ring shows, the hover ring is skipped on the focused block.
        if (_hover >= 0 && _hover < _cells.Count && _hover != (showRing ? _focus : -1))
        {
            DrawRing(dc, _cells[_hover].Rect, labelBrush);
        }
        if (showRing && _focus < _cells.Count)
        {
            // No ring is drawn until the accent brush resolves.
            if (GetValue(AccentBrushProperty) is Brush accent) DrawRing(dc, _cells[_focus].Rect, accent);
        }
    }

    private static void DrawRing(DrawingContext dc, Rect rect, Brush brush)
    {
        // The ring is drawn only when the block is wider and taller than the pen. The rectangle is
        // inset by half the pen width because a stroke is centred on the edge, which keeps the
        // whole ring inside the block.
        if (rect.Width <= RingThickness || rect.Height <= RingThickness) return;
        var ring = new Pen(brush, RingThickness);
        ring.Freeze();
        dc.DrawRectangle(null, ring, new Rect(rect.X + RingThickness / 2, rect.Y + RingThickness / 2, rect.Width - RingThickness, rect.Height - RingThickness));
    }

    private void DrawLabel(DrawingContext dc, TreemapItem item, Rect area, Brush brush, double pad, double dpi, bool small, bool singleLine = false)
    {
        var inner = area.Width - 2 * pad;
        if (inner <= 0) return;
        var typeface = new Typeface((FontFamily?)GetValue(FontProperty) ?? SystemFonts.MessageFontFamily,
            FontStyles.Normal, small ? FontWeights.Normal : FontWeights.SemiBold, FontStretches.Normal);
        double nameEm = small ? Res(DetailSizeProperty) : Res(NameSizeProperty);
        double nameLine = small ? Res(DetailLineProperty) : Res(NameLineProperty);
        double sizeEm = Res(DetailSizeProperty), sizeLine = Res(DetailLineProperty);
        // While a text-size resource is missing, Res gives 0 and no label is drawn.
        if (nameEm <= 0 || sizeEm <= 0) return;
        var sizeLabel = ByteFormat.Format(item.Size);
        FormattedText Line(string s, double em, FontWeight? weight = null) => new(s, System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, weight is { } w ? new Typeface(typeface.FontFamily, typeface.Style, w, typeface.Stretch) : typeface, em, brush, dpi);
        var nameText = Line(item.Name, nameEm);
        var sizeText = Line(sizeLabel, sizeEm, FontWeights.Normal);
        // Two lines when the area is tall enough for both, else one line: name and
        // size joined by a dot, or the name alone.
        if (!singleLine && area.Height >= nameLine + sizeLine + 2 * pad
            && nameText.Width <= inner && sizeText.Width <= inner)
        {
            dc.DrawText(nameText, new Point(area.X + pad, area.Y + pad));
            dc.DrawText(sizeText, new Point(area.X + pad, area.Y + pad + nameLine));
        }
        else if (area.Height >= nameLine + pad)
        {
            var joined = Line($"{item.Name} · {sizeLabel}", nameEm);
            if (joined.Width <= inner) dc.DrawText(joined, new Point(area.X + pad, area.Y + pad));
            else if (nameText.Width <= inner) dc.DrawText(nameText, new Point(area.X + pad, area.Y + pad));
        }
    }

    private int HitTest(Point p)
    {
        // Rect.Contains includes edges, so a point on a shared edge goes to the earlier cell.
        for (var i = 0; i < _cells.Count; i++) if (_cells[i].Rect.Contains(p)) return i;
        return -1;
    }

    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        base.OnMouseMove(e);
        _pointer = e.GetPosition(this);
        SetHover(HitTest(_pointer));
        if (_tip.IsOpen) PlaceTip();
    }

    protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        SetHover(-1);
    }

    protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        // A click clears the keyboard ring before focusing.
        _showFocus = false;
        Focus();
        var hit = HitTest(e.GetPosition(this));
        // A click outside every block leaves focus and selection unchanged.
        if (hit < 0) return;
        _focus = hit;
        InvalidateVisual();
        Descend(hit);
        e.Handled = true;
    }

    protected override void OnMouseRightButtonDown(System.Windows.Input.MouseButtonEventArgs e)
    {
        base.OnMouseRightButtonDown(e);
        _showFocus = false;
        Focus();
        var hit = HitTest(e.GetPosition(this));
        if (hit < 0) return;
        _focus = hit;
        InvalidateVisual();
        // ContextItem is set in OnContextMenuOpening, before the menu is created.
    }

    protected override void OnContextMenuOpening(ContextMenuEventArgs e)
    {
        // A keyboard-opened context menu has no cursor position: fall back to focus.
        var hit = e.CursorLeft >= 0 ? HitTest(new Point(e.CursorLeft, e.CursorTop)) : _focus;
        // Marking the event handled suppresses the menu when no block is under the cursor or the
        // focus index is out of range.
        if (hit < 0 || hit >= _cells.Count) { ContextItem = null; e.Handled = true; return; }
        ContextItem = _cells[hit].Item;
        ContextRect = _cells[hit].Rect;
        // ContextItem and ContextRect are set before base runs, so the menu reads the block it was
        // opened for.
        base.OnContextMenuOpening(e);
    }

    private void SetHover(int i)
    {
        // Moves within the same block return here, so the tip delay is not restarted on every
        // mouse move.
        if (i == _hover) return;
        _hover = i;
        // The hand cursor appears only on directories, because only they descend.
        Cursor = i >= 0 && _cells[i].Item.IsDirectory ? System.Windows.Input.Cursors.Hand : null;
        UpdateToolTip();
        InvalidateVisual();
    }

    private void BuildTip()
    {
        _tipText.SetResourceReference(StyleProperty, "Text.Callout");
        _tipText.SetResourceReference(TextBlock.ForegroundProperty, "Label.Primary");
        var border = new Border { Child = _tipText, BorderThickness = new Thickness(SeparatorThickness) };
        border.SetResourceReference(Border.BackgroundProperty, "Bg.Elevated");
        border.SetResourceReference(Border.BorderBrushProperty, "Separator");
        border.SetResourceReference(Border.CornerRadiusProperty, "Radius.Control");
        border.SetResourceReference(Border.PaddingProperty, "Pad.Tip");
        _tip.Child = border;
        _tip.PlacementTarget = this; // anchored at the pointer via PlaceTip
        // The hover delay is read once, when the tip is built.
        _tipTimer.Interval = SystemParameters.MouseHoverTime;
        _tipTimer.Tick += (_, _) =>
        {
            _tipTimer.Stop();
            // Only if the pointer is still over a block.
            if (_hover < 0 || !IsMouseOver) return;
            PlaceTip();
            _tip.IsOpen = true;
        };
    }

    // The tip's top-left corner goes below-right of the pointer.
    private void PlaceTip()
    {
        double gap = Res(NestMinProperty) / 2;
        // Offsets are measured from the control's top-left, because placement is relative to the
        // PlacementTarget.
        _tip.HorizontalOffset = _pointer.X + gap / 2;
        _tip.VerticalOffset = _pointer.Y + gap / 2;
    }

    private void CloseTip()
    {
        _tipTimer.Stop();
        _tip.IsOpen = false;
    }

    private void OnSystemParameterChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SystemParameters.HighContrast))
            Dispatcher.BeginInvoke(InvalidateVisual);
    }

    private void UpdateToolTip()
    {
        // Every hover change closes the open tip and restarts the hover delay for the new block.
        CloseTip();
        if (_hover < 0 || _hover >= _cells.Count) return;
        var item = _cells[_hover].Item;
        _tipText.Text = $"{item.Name}\nTaille sur disque : {ByteFormat.Format(item.Size)}\n{ShareText(item.Size)} % de {ParentName}";
        _tipTimer.Start();
    }

    // One decimal only below 10%; a non-zero share under 0.1% is shown as "< 0,1".
    private string ShareText(long size)
    {
        // A ParentSize of 0 gives 0 %. For example, 2.5 GB of 50 GB gives "5", 3.14 % gives "3.1"
        // in the culture's decimal format, and 0.05 % gives "< 0,1".
        double p = ParentSize > 0 ? size * 100.0 / ParentSize : 0;
        return p > 0 && p < 0.1 ? "< 0,1" : p.ToString(p < 10 ? "0.#" : "0", System.Globalization.CultureInfo.CurrentCulture);
    }

    protected override void OnGotKeyboardFocus(System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        // Focus ring only for keyboard: a click doesn't mark a block.
        _showFocus = System.Windows.Input.InputManager.Current.MostRecentInputDevice is System.Windows.Input.KeyboardDevice;
        InvalidateVisual();
    }

    protected override void OnLostKeyboardFocus(System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        base.OnLostKeyboardFocus(e);
        CloseTip();
        InvalidateVisual();
    }

    protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Keys with modifiers are left to other handlers.
        if (e.Handled || System.Windows.Input.Keyboard.Modifiers != System.Windows.Input.ModifierKeys.None) return;
        // Any unmodified key shows the focus ring, including keys not handled below.
        if (!_showFocus) { _showFocus = true; InvalidateVisual(); }
        switch (e.Key)
        {
            case System.Windows.Input.Key.Left: e.Handled = Move(-1, 0); break;
            case System.Windows.Input.Key.Right: e.Handled = Move(1, 0); break;
            case System.Windows.Input.Key.Up: e.Handled = Move(0, -1); break;
            case System.Windows.Input.Key.Down: e.Handled = Move(0, 1); break;
            case System.Windows.Input.Key.Enter:
                Descend(_focus);
                e.Handled = true;
                break;
            case System.Windows.Input.Key.Back:
                // Backspace is consumed even when the climb command is absent or cannot run.
                if (ClimbCommand?.CanExecute(null) == true) ClimbCommand.Execute(null);
                e.Handled = true;
                break;
        }
    }

    private void Descend(int i)
    {
        // Files and out-of-range indices do nothing. Only directories go to DescendCommand.
        if (i < 0 || i >= _cells.Count || _cells[i].Item.Directory is not { } dir) return;
        if (DescendCommand?.CanExecute(dir) == true) DescendCommand.Execute(dir);
    }

    // Nearest block edging in the given direction — ties broken perpendicular — so arrow keys
    // actually traverse the arrangement instead of ±1 in reading order.
    private bool Move(int dx, int dy)
    {
        // With no cells _focus is 0, so this returns false.
        if (_focus >= _cells.Count) return false;
        var from = _cells[_focus].Rect;
        var best = -1;
        var bestScore = double.MaxValue;
        for (var i = 0; i < _cells.Count; i++)
        {
            if (i == _focus) continue;
            var r = _cells[i].Rect;
            // Blocks too small for a ring cannot be focused with the arrow keys.
            if (r.Width < RingThickness * 2 || r.Height < RingThickness * 2) continue; // focus ring needs a sliver of room
            // The SeparatorThickness tolerance lets a block count as edging when it shares a
            // separator line with the focused one, since neighbouring rectangles meet at the same
            // coordinate.
            var edging = dx > 0 ? r.Left >= from.Right - SeparatorThickness
                : dx < 0 ? r.Right <= from.Left + SeparatorThickness
                : dy > 0 ? r.Top >= from.Bottom - SeparatorThickness
                : r.Bottom <= from.Top + SeparatorThickness;
            if (!edging) continue;
            double along = dx != 0 ? Math.Abs(Center(r).X - Center(from).X) : Math.Abs(Center(r).Y - Center(from).Y);
            double across = dx != 0 ? Overlap(r.Top, r.Bottom, from.Top, from.Bottom) : Overlap(r.Left, r.Right, from.Left, from.Right);
            // Lower is better. A block 50 away along the axis that overlaps the focus band scores
            // 50, and one 30 away whose band sits 30 off scores 30 + 60 = 90.
            var score = along + across * 2; // a neighbour sharing no band with the focus ranks last
            if (score < bestScore) { bestScore = score; best = i; }
        }
        // With no candidate the key still counts as handled, so an arrow at the edge of the map
        // leaves focus where it is.
        if (best < 0) return true;
        _focus = best;
        InvalidateVisual();
        AnnounceFocus();
        return true;
    }

    private static Point Center(Rect r) => new(r.X + r.Width / 2, r.Y + r.Height / 2);
    private static double Overlap(double a1, double a2, double b1, double b2) =>
        a2 < b1 ? b1 - a2 : b2 < a1 ? a1 - b2 : 0;

    // Spoken description of the focused block, for screen readers.
    internal string FocusedCellDescription()
    {
        if (_focus < 0 || _focus >= _cells.Count) return "";
        var item = _cells[_focus].Item;
        return $"{item.Name}, {ByteFormat.Format(item.Size)}, {ShareText(item.Size)} % de {ParentName}";
    }

    // The control is one automation element whose name carries the focused block.
    protected override AutomationPeer OnCreateAutomationPeer() => new TreemapAutomationPeer(this);

    private sealed class TreemapAutomationPeer(TreemapControl owner) : FrameworkElementAutomationPeer(owner)
    {
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Pane;
        protected override string GetClassNameCore() => "TreemapControl";
        protected override bool IsKeyboardFocusableCore() => true;
        protected override string GetNameCore()
        {
            var cell = owner.FocusedCellDescription();
            // This yields the control's own name followed by the block description, or the plain
            // name when no block is focused.
            return cell.Length == 0 ? base.GetNameCore() : $"{base.GetNameCore()} : {cell}";
        }
    }

    // Announced to UIA clients: screen readers follow focus by name change, and raising it needs the peer.
    private void AnnounceFocus()
    {
        if (UIElementAutomationPeer.FromElement(this) is { } peer)
            peer.RaisePropertyChangedEvent(System.Windows.Automation.AutomationElementIdentifiers.NameProperty, "", peer.GetName());
    }
}
