using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UIElements;
using SlabFrame = GraveyardOrbit.UI.SlabFrame;
using ColourTokens = GraveyardOrbit.ColourTokens;
using NodeFx = GraveyardOrbit.UI.NodeFx;
using Glyph = GraveyardOrbit.UI.NodeFxBurst.Shape;
using TerminalUi = GraveyardOrbit.UI.TerminalUi;
using Loc = GraveyardOrbit.Loc;
using MetaUi = GraveyardOrbit.UI.MetaUi;
using PadNav = GraveyardOrbit.UI.PadNav;
using ModTreeScreen = GraveyardOrbit.UI.ModTreeScreen;
using NodeState = GraveyardOrbit.UI.ModTreeScreen.NodeState;
using EdgeState = GraveyardOrbit.UI.ModTreeScreen.EdgeState;

namespace GraveOverhaul
{
    /// <summary>
    /// The research tree drawn as a radial web: one arm per branch, a hub in the middle, nodes
    /// placed by column (distance from the hub) and row (sideways offset). The board pans and
    /// zooms; hovering a node shows its card and holding on an affordable node buys it.
    /// </summary>
    internal sealed class ResearchPanel
    {
        // ---------- entry ----------

        private static ResearchPanel _open;

        /// <summary>
        /// The tree this panel draws, the element that gets pad focus back on close, and an
        /// optional callback run at the end of Close; all three are fixed at construction.
        /// </summary>
        private readonly ResearchTree _tree;
        private readonly VisualElement _returnFocus;
        private readonly Action _onClosed;

        // True only while THIS tree's panel is open.
        public static bool IsOpenFor(ResearchTree tree)
        {
            // Compares the tree by reference, and also requires the scrim to still sit in a panel,
            // so a scrim removed from the hierarchy by other means reads as not open even though
            // Close never ran.
            return _open != null && ReferenceEquals(_open._tree, tree) && !_open._closed
                && _open._scrim?.panel != null;
        }

        // ---------- board geometry ----------

        private const string RootParent = "root";
        /// <summary>
        /// Hub disc radius in web units; the spokes run from HubR out to SpokeR, and links from
        /// nodes with no parents start at SpokeR along their arm.
        /// </summary>
        private const float HubR = 78f;
        private const float SpokeR = 110f;
        private const float R0 = 330f;       // Column 0's distance from the hub.
        /// <summary>
        /// Each column steps this far outward: column 2 sits at 330 + 2 × 150 = 630 units from the
        /// hub.
        /// </summary>
        private const float RingStep = 150f;
        /// <summary>
        /// Sideways spacing between rows within one column, measured along the arm's perpendicular.
        /// </summary>
        private const float Lateral = 150f;
        private const float NameGap = 230f;  // Arm-name line sits this far past the outermost column.
        private const float WedgePast = 70f; // The drawn wedge reaches this far past the arm name.
        /// <summary>
        /// The board is a fixed 2000-unit square with the hub at (1000, 1000); B() adds BoardHalf
        /// to turn web coordinates into board coordinates, and every drawing layer is sized to
        /// BoardSize.
        /// </summary>
        private const float BoardHalf = 1000f;
        private const float BoardSize = 2000f;

        /// <summary>
        /// Set once by BuildArms: the radius of the arm-name ring, the radius the wedges reach, and
        /// the web-space box around hub, names and nodes that fitting and pan clamping use.
        /// </summary>
        private float _nameR;
        private float _wedgeR;
        private Rect _contentBox;

        // ---------- view ----------

        private const float FitZoomMax = 0.62f;
        /// <summary>
        /// Bounds for the zoom that fits _contentBox into the viewport, so a huge or tiny viewport
        /// cannot push the initial view to an extreme.
        /// </summary>
        private const float FitZoomMin = 0.30f;
        /// <summary>
        /// MinZoom lets the user zoom out to 90% of the fit zoom, never below that; 1.6 is the
        /// fixed upper bound everywhere.
        /// </summary>
        private const float ZoomOutRatio = 0.90f;
        private const float KeepOnScreen = 0.25f; // What a pan target must still show of the viewport.
        /// <summary>
        /// 36 = 6 px squared: the pointer must move at least 6 screen pixels from the press before
        /// it counts as a drag, so small jitter still reads as a click or hold.
        /// </summary>
        private const float DragThresholdSq = 36f;
        /// <summary>
        /// Each wheel notch multiplies zoom by 1.3 to the power of minus the notches, and one event
        /// is capped at 1.5 notches, so a single event changes zoom by at most 1.3^1.5 ≈ 1.48.
        /// </summary>
        private const float WheelStep = 1.3f;
        private const float WheelClamp = 1.5f;
        // The stick only pans; the triggers zoom.
        private const float PadPanRate = 0.016f;
        /// <summary>
        /// Both rates are applied once per 16 ms pad tick: full stick pans 0.016 of the viewport
        /// width per tick (about one width per second at 62.5 ticks), and a held trigger multiplies
        /// zoom by 4^0.016 per tick, about fourfold per second.
        /// </summary>
        private const float PadZoomRate = 4f;
        private const float AnimDur = 0.42f;     // Eased view moves all run over this.

        private float _zoom = 0.5f;          // web units to viewport pixels
        private float _fitZoom = 0.5f;
        private Vector2 _centre;             // web point shown at the viewport centre
        /// <summary>
        /// Set by any user pan or zoom; from then on a viewport resize keeps the current view
        /// instead of refitting to the content.
        /// </summary>
        private bool _userMoved;
        private bool _padFreePan;            // only the pad's own pan turns this on

        /// <summary>
        /// _dragging is set on any pointer press in the viewport; _dragMoved only after the
        /// threshold is crossed, and stays true for one frame after release so the ending click is
        /// ignored.
        /// </summary>
        private bool _dragging;
        private bool _dragMoved;
        private Vector2 _dragStart;   // Pointer position, screen px
        private Vector2 _dragCentre0; // Centre when the drag started

        // ---------- coast ----------

        private readonly List<(float t, Vector2 p)> _dragSamples = new List<(float t, Vector2 p)>(16);
        /// <summary>
        /// Release velocity is measured over roughly the last 90 ms of pointer samples.
        /// </summary>
        private const float VelWindow = 0.09f;
        private const float CoastStartPx = 48f; // px/s: slower releases stop where they are held
        /// <summary>
        /// Coasting stops once speed drops below 12 px/s, and release speed is capped at 6000 px/s
        /// so a flick cannot throw the view arbitrarily far.
        /// </summary>
        private const float CoastStopPx = 12f;
        private const float CoastMaxPx = 6000f;

        /// <summary>
        /// True while a coast animation owns _anim; StopCoast only cancels _anim when this is set,
        /// so it never kills an eased AnimateTo.
        /// </summary>
        private bool _coasting;

        // ---------- nodes, card, hold ----------

        private const float NodeBoxW = 140f;
        /// <summary>
        /// Offsets of the control-hint row from the viewport's right and bottom edges, in screen
        /// pixels.
        /// </summary>
        private const float EdgeInset = 24f;
        private const float HintsBottom = 18f;
        /// <summary>
        /// Card geometry in viewport pixels; TipFallbackH stands in for the card's height until it
        /// has laid out, and TipHideDur is the fade-out time.
        /// </summary>
        private const float TipW = 440f;
        private const float TipGap = 18f;
        private const float TipMargin = 12f;
        private const float TipFallbackH = 260f;
        private const float TipHideDur = 0.09f;
        private const float HoldDead = 0.12f;  // A momentary click buys nothing.
        /// <summary>
        /// The hold bar fills from HoldDead to HoldTotal: at 0.2 s held it shows (0.2 − 0.12) /
        /// 0.23 ≈ 35%.
        /// </summary>
        private const float HoldTotal = 0.35f;
        private const float SweepDur = 0.36f;    // The crossing along the bought node's links.
        private const float NodeFillDur = 0.22f; // How long the node's own shape takes to fill once the
        // crossing has landed on it.

        private VisualElement _scrim;
        /// <summary>
        /// Hierarchy: scrim → viewport → board (transformed by ApplyView), overlay (screen-fixed
        /// side panel and hints) and card; the board holds region, labels, links, fx and node
        /// elements in draw order.
        /// </summary>
        private VisualElement _viewport;
        private VisualElement _board;
        /// <summary>
        /// Painted layers that redraw only when marked dirty: links on state changes, fx every tick
        /// while a crossing or fill runs.
        /// </summary>
        private LinkLayer _links;
        private FxLayer _fx;
        private VisualElement _closeChip;
        private VisualElement _respecChip;
        private VisualElement _side;
        private VisualElement _controls;
        private Label _labelsTxt;

        /// <summary>
        /// Every repeating scheduled item is kept so Close can pause it; _anim is shared by
        /// AnimateTo and coasting, and whichever starts last takes it over.
        /// </summary>
        private IVisualElementScheduledItem _anim;
        private IVisualElementScheduledItem _padTick;
        private IVisualElementScheduledItem _poll;
        private IVisualElementScheduledItem _holdTick;
        private IVisualElementScheduledItem _fxTick;

        /// <summary>
        /// Arms in the tree's order, and a lookup from node id to its arm for colour, shape and
        /// direction.
        /// </summary>
        private readonly List<Arm> _arms = new List<Arm>();
        private readonly Dictionary<string, Arm> _armOf = new Dictionary<string, Arm>();
        private float _twistSign = 1f; // Alternates per hover

        /// <summary>
        /// _web maps node id to web position; _nodes maps id to its view; _order is build order,
        /// used for restyling, for finding a first focus target and for pad focal lookups.
        /// </summary>
        private readonly Dictionary<string, Vector2> _web = new Dictionary<string, Vector2>();
        private readonly Dictionary<string, NodeView> _nodes = new Dictionary<string, NodeView>();
        private readonly List<NodeView> _order = new List<NodeView>();

        /// <summary>
        /// The last wallet signature and pad-active flag seen, so the 300 ms poll refreshes only
        /// when one of them has changed.
        /// </summary>
        private string _tokenSig;
        private bool _padSig;
        private bool _closed;
        /// <summary>
        /// _hoverId is the node whose card is showing, or null; _holdId and _holdT track a mouse
        /// hold in progress and its elapsed seconds.
        /// </summary>
        private string _hoverId;
        private string _holdId;
        private float _holdT;
        /// <summary>
        /// _fillId and _fillT0 describe the crossing in progress; _nodeFill and _nodeFillT0 the
        /// glyph fill that follows once the crossing lands.
        /// </summary>
        private string _fillId;
        private float _fillT0;
        private NodeView _nodeFill;
        private float _nodeFillT0;
        private VisualElement _card;

        /// <summary>
        /// Parts of the hover card that FillCard rewrites for each node.
        /// </summary>
        private SlabFrame _cardFrame;
        private Label _tipKind;
        private Label _tipPrice;
        private Label _tipName;
        private VisualElement _tipRule1;
        private VisualElement _tipRule2;
        private Label _tipTier;
        private Label _tipApplies;
        private Label _tipDesc;
        private VisualElement _tipKey;
        private Label _tipState;
        private VisualElement _tipHoldTrack;
        private VisualElement _tipHoldFill;

        /// <summary>
        /// Bumped by every pop and hide; their delayed callbacks act only if the token is
        /// unchanged, so a late hide cannot blank a card shown after it.
        /// </summary>
        private int _tipToken;

        /// <summary>
        /// The confirm dialog's element name, used to look it up and bring it in front after it is
        /// created.
        /// </summary>
        private const string RespecConfirmName = "go-research-respec-confirm";

        /// <summary>
        /// Supplies the per-tick time added to _holdT.
        /// </summary>
        private readonly GraveyardOrbit.UI.UiTick _holdClock = new GraveyardOrbit.UI.UiTick();
        /// <summary>
        /// Nodes unlocked by the current purchase but still drawn locked until the crossing lands,
        /// at which point they fade in.
        /// </summary>
        private readonly HashSet<string> _heldLocked = new HashSet<string>();
        /// <summary>
        /// Board-space segments, one per owned parent, that the crossing runs along.
        /// </summary>
        private readonly List<(Vector2 from, Vector2 to, Color colour)> _sweepEdges = new List<(Vector2 from, Vector2 to, Color colour)>();

        /// <summary>
        /// Real time since startup, which Time.timeScale does not affect, so animations and holds
        /// run even while the game is paused.
        /// </summary>
        private static float Now => Time.realtimeSinceStartup;

        // ---------- entry / exit ----------

        private ResearchPanel(ResearchTree tree, VisualElement returnFocus, Action onClosed)
        {
            // Only stores its inputs; Open calls Build right after.
            _tree = tree;
            _returnFocus = returnFocus;
            _onClosed = onClosed;
        }

        /// <summary>
        /// Does nothing when an argument is null or this tree's panel is already open; otherwise
        /// any other open panel is closed first, so at most one exists.
        /// </summary>
        public static void Open(ResearchTree tree, VisualElement screenRoot, VisualElement returnFocus,
            Action onClosed = null)
        {
            if (tree == null || screenRoot == null || IsOpenFor(tree)) return;
            _open?.Close();

            // Mounts into the "con-screen" element when the root has one, else into the root
            // itself.
            var host = screenRoot.Q<VisualElement>("con-screen") ?? screenRoot;
            // An element with this tree's modal name already in the host means another copy is
            // showing, so no second one is built.
            if (host.Q<VisualElement>(tree.ModalName) != null) return;

            var panel = new ResearchPanel(tree, returnFocus, onClosed);
            panel.Build(host);
            _open = panel;
        }

        public static void CloseIfOpen(ResearchTree tree)
        {
            // Matches on the tree by reference only; Close itself returns early if already closed.
            if (_open != null && ReferenceEquals(_open._tree, tree)) _open.Close();
        }

        // ---------- build ----------

        private readonly Dictionary<string, string> _labels = new Dictionary<string, string>();

        /// <summary>
        /// Log labels are built once per key and cached, as "&lt;LogName&gt; fit", because several
        /// are requested on every 16 ms tick.
        /// </summary>
        private string L(string what)
        {
            string v;
            if (!_labels.TryGetValue(what, out v)) _labels[what] = v = _tree.LogName + " " + what;
            return v;
        }

        /// <summary>
        /// Order matters: BuildArms must run first because the layers, labels, nodes and fitting
        /// all read _web, _nameR, _wedgeR and _contentBox, and children are added back to front so
        /// nodes draw over links and fx.
        /// </summary>
        private void Build(VisualElement host)
        {
            _scrim = new VisualElement { name = _tree.ModalName };
            _scrim.AddToClassList("pad-modal");
            _scrim.style.position = Position.Absolute;
            _scrim.style.left = _scrim.style.top = _scrim.style.right = _scrim.style.bottom = 0;
            _scrim.style.flexDirection = FlexDirection.Column;
            _scrim.style.paddingLeft = _scrim.style.paddingRight = 36;
            _scrim.style.paddingTop = _scrim.style.paddingBottom = 28;
            // The alpha goes in unchanged here, unlike the Pa-adjusted alphas used for tints on
            // the board.
            _scrim.style.backgroundColor = A(Color.black, 0.84f);
            GraveyardOrbit.UI.ConsoleBlur.Behind(_scrim);
            // Closes only when the scrim itself is the target, so clicks inside the viewport or on
            // the card never close it.
            _scrim.RegisterCallback<ClickEvent>(e => SafeExec.Run(L("backdrop click"), () =>
            {
                if (e.target == (object)_scrim) Close();
            }));

            // Fills _arms, _armOf and _web and computes the board radii and content box.
            BuildArms();

            _viewport = new VisualElement { name = "go-research-web" };
            _viewport.style.flexGrow = 1;
            _viewport.style.minHeight = 0;
            _viewport.style.overflow = Overflow.Hidden;
            _viewport.style.position = Position.Relative;
            _viewport.style.backgroundColor = WebBg;
            _scrim.Add(_viewport);

            // The board ignores picking itself so presses on empty board reach the viewport's drag
            // handlers; glyphs still pick by their own shape.
            _board = new VisualElement { name = "go-research-board", pickingMode = PickingMode.Ignore };
            _board.style.position = Position.Absolute;
            _board.style.left = 0;
            _board.style.top = 0;
            _board.style.width = BoardSize;
            _board.style.height = BoardSize;
            // With the origin at the board's top-left corner, ApplyView's scale and translate send
            // board point b to b × zoom + offset.
            _board.style.transformOrigin = new TransformOrigin(0f, 0f, 0f);
            // Hints that this element's transform changes often, since every pan and zoom rewrites
            // it.
            _board.usageHints = UsageHints.GroupTransform;
            _viewport.Add(_board);

            // Region wedges go in first so names, links, fx and nodes all draw on top of them.
            _board.Add(new RegionLayer(this));
            AddBoardLabels();
            _links = new LinkLayer(this);
            _board.Add(_links);
            _fx = new FxLayer(this);
            _board.Add(_fx);

            // Nodes are created arm by arm in definition order, which fixes _order.
            foreach (var arm in _arms)
                foreach (var def in arm.defs)
                {
                    var nv = MakeNode(def, arm);
                    _board.Add(nv.el);
                    _nodes[def.Id] = nv;
                    _order.Add(nv);
                }

            // Overlay root: the side panel and the controls are screen-fixed, so they live in a
            // sibling of the board rather than riding its transform.
            var overlay = new VisualElement { name = "go-research-overlay", pickingMode = PickingMode.Ignore };
            overlay.style.position = Position.Absolute;
            overlay.style.left = overlay.style.top = overlay.style.right = overlay.style.bottom = 0;
            _viewport.Add(overlay);

            _side = MakeSidePanel();
            overlay.Add(_side);

            _controls = MakeControlHints();
            overlay.Add(_controls);

            BuildCard(_viewport);

            // Refits on every layout change until the user has moved the view; after that it only
            // reapplies, so the clamp stays correct for the new size.
            _viewport.RegisterCallback<GeometryChangedEvent>(_ => SafeExec.Run(L("fit"), () =>
            {
                if (_userMoved) ApplyView();
                else FitNow();
            }));
            // Both run every 16 ms for the panel's whole life: pad pan and zoom, and advancing the
            // hold bar.
            _padTick = _viewport.schedule.Execute(() => SafeExec.Run(L("pad view"), PadView)).Every(16);
            _holdTick = _viewport.schedule.Execute(() => SafeExec.Run(L("hold tick"), HoldTick)).Every(16);

            AttachPanZoom();
            // The pad's back action closes the panel.
            PadNav.SetModalBack(_scrim, () => SafeExec.Run(L("pad back"), Close));
            host.Add(_scrim);
            _scrim.BringToFront();

            // Tree changes trigger a refresh; Close unsubscribes the same delegate.
            _tree.Subscribe(OnChanged);
            _tokenSig  = TokenSig();
            _padSig    = PadNav.Active;

            // Catches wallet balance and input-mode changes between tree notifications; comparing
            // signatures keeps the 300 ms poll from restyling every node when nothing has changed.
            _poll = _scrim.schedule.Execute(() => SafeExec.Run(L("shard poll"), () =>
            {
                var sig = TokenSig();
                if (sig == _tokenSig && PadNav.Active == _padSig) return;
                _tokenSig = sig;
                _padSig = PadNav.Active;
                RefreshAll();
            })).Every(300);

            // Initial pad focus goes to the first affordable node, else the first unowned one,
            // else any node, and the close chip if the tree has none.
            var first = _order.FirstOrDefault(n => StateOf(n.def) == NodeState.Affordable)
                ?? _order.FirstOrDefault(n => StateOf(n.def) != NodeState.Owned)
                ?? _order.FirstOrDefault();
            RefreshAll();
            if (PadNav.Active)
            {
                // Focus waits 30 ms so the panel is attached and laid out; the _closed check
                // covers a close within that time.
                _scrim.schedule.Execute(() => SafeExec.Run(L("pad focus"), () =>
                {
                    if (_closed) return;
                    var f = first?.glyph ?? _closeChip;
                    if (f != null) PadNav.FocusOn(f);
                })).StartingIn(30);
            }
        }

        // ---------- the tree ----------

        private void BuildArms()
        {
            // Up to four arms take fixed angles, up (−90°, as UI y grows downward), left, right
            // and down, each with a 45° half-width so the wedges tile the circle; more arms spread
            // evenly from −90°: five arms sit at −90, −18, 54, 126 and 198 with half-width 36.
            float[] fixedAngles = { -90f, 180f, 0f, 90f };
            // Arms with no nodes are dropped before angles are assigned, so they take no slot in
            // the circle.
            var arms = _tree.Arms().Where(a => a.Nodes != null && a.Nodes.Count > 0).ToList();
            float outer = R0;

            for (int i = 0; i < arms.Count; i++)
            {
                var r = arms[i];
                float angle = arms.Count <= fixedAngles.Length ? fixedAngles[i] : -90f + i * 360f / arms.Count;
                float rad = angle * Mathf.Deg2Rad;

                var arm = new Arm
                {
                    name       = r.Name,
                    shape      = r.Shape,
                    icon       = r.Icon,
                    angle      = angle,
                    dir        = new Vector2(Mathf.Cos(rad), Mathf.Sin(rad)),
                    half       = arms.Count <= fixedAngles.Length ? 45f : 180f / arms.Count,
                    colour     = r.Colour,
                    textColour = r.Text,
                    defs       = r.Nodes.ToList(),
                };
                // _arms keeps the filtered order, which matches the angle index i.
                _arms.Add(arm);

                // A node id repeated across arms would map to the last arm that lists it.
                foreach (var n in arm.defs) _armOf[n.Id] = arm;

                // The arm's direction rotated 90°, the axis along which rows spread.
                var side = new Vector2(-arm.dir.y, arm.dir.x);

                // Rows are centred per column around the midpoint of that column's own row range:
                // rows 0 to 2 have mid 1 and sit at −150, 0 and +150, and a single-row column sits
                // on the arm's axis.
                foreach (var column in arm.defs.GroupBy(d => d.Col))
                {
                    float mid = (column.Min(d => d.Row) + column.Max(d => d.Row)) * 0.5f;
                    // A column's distance from the hub grows linearly with its index, and outer
                    // keeps the furthest one for the name ring.
                    float radius = R0 + column.Key * RingStep;
                    outer = Mathf.Max(outer, radius);
                    foreach (var d in column)
                        _web[d.Id] = arm.dir * radius + side * ((d.Row - mid) * Lateral);
                }
            }

            // Names sit 230 units past the outermost column of any arm, and wedges reach 70 beyond
            // that, so every arm shares one ring.
            _nameR = outer + NameGap;
            _wedgeR = _nameR + WedgePast;

            // The content box starts at ±118 around the hub so the hub and its labels are always
            // inside even when arms are short.
            float minX = -118f, maxX = 118f, minY = -118f, maxY = 118f;

            void Grow(Vector2 p, float rx, float ry)
            {
                minX = Mathf.Min(minX, p.x - rx);
                maxX = Mathf.Max(maxX, p.x + rx);
                minY = Mathf.Min(minY, p.y - ry);
                maxY = Mathf.Max(maxY, p.y + ry);
            }

            foreach (var arm in _arms)
            {
                // Left and right arms get rotated names (see AddBoardLabels), so their name extent
                // is tall and narrow, 50 × 240, instead of wide.
                bool horizontal = Mathf.Approximately(arm.angle, 0f) || Mathf.Approximately(arm.angle, 180f);
                Grow(arm.dir * _nameR, horizontal ? 50f : 240f, horizontal ? 240f : 50f);
                foreach (var def in arm.defs)
                {
                    var pos = _web[def.Id];
                    // Each node adds its 140-unit box width, room for its name below the glyph
                    // (radius + 50) and the glyph's top edge (radius + 6).
                    Grow(pos, NodeBoxW * 0.5f, 0f);
                    Grow(pos + new Vector2(0f, NodeRadius(def) + 50f), 0f, 0f);
                    Grow(pos - new Vector2(0f, NodeRadius(def) + 6f), 0f, 0f);
                }
            }

            _contentBox = Rect.MinMaxRect(minX, minY, maxX, maxY);
        }

        /// <summary>
        /// Arm names are placed on the name ring; left and right ones are turned ±90° so they read
        /// along the edge, and two hub lines are stacked at the centre.
        /// </summary>
        private void AddBoardLabels()
        {
            foreach (var arm in _arms)
            {
                // Heading text at 62 px with 40% Pa-adjusted alpha and letter spacing of a fifth
                // of the font size.
                var label = MetaUi.Center(MetaUi.Text(arm.name, MetaUi.Face.Heading, 62f, Pa(arm.textColour, 0.4f), 62f * 0.2f, false));
                CentreAt(label, B(arm.dir * _nameR));
                if (Mathf.Approximately(arm.angle, 0f))
                    label.style.rotate = new Rotate(new Angle(90f, AngleUnit.Degree));
                else if (Mathf.Approximately(arm.angle, 180f))
                    label.style.rotate = new Rotate(new Angle(-90f, AngleUnit.Degree));
                _board.Add(label);
            }

            // The two hub lines sit 10 units above and 16 below the hub centre and are each shrunk
            // to fit the hub circle.
            var top = MetaUi.Center(MetaUi.Text(_tree.HubTop, MetaUi.Face.Heading, 22f, Ink, 3.08f, false));
            CentreAt(top, B(new Vector2(0f, -10f)));
            FitHub(top);
            _board.Add(top);

            var bottom = MetaUi.Center(MetaUi.Text(Loc.T("station.mods.board_center_bottom", "RESEARCH"), MetaUi.Face.Label, 15f, Muted, 2.1f, false));
            CentreAt(bottom, B(new Vector2(0f, 16f)));
            FitHub(bottom);
            _board.Add(bottom);
        }

        // Shrinks a hub line that would run past the hub circle.
        private void FitHub(Label label)
        {
            // On each layout pass a label wider than 134.5 px has font size and letter spacing
            // scaled by 134 / width, floored to 0.1 px and never below 9: a 201 px line at 22 px
            // becomes 14.6 px; the resize causes another pass, which stops once it fits or reaches
            // 9 px.
            label.RegisterCallback<GeometryChangedEvent>(_ => SafeExec.Run(L("hub fit"), () =>
            {
                float size = label.resolvedStyle.fontSize;
                float width = label.layout.width;
                if (size <= 0f || float.IsNaN(width) || width <= 134.5f || size <= 9f) return;
                label.style.whiteSpace = WhiteSpace.NoWrap;
                label.style.paddingLeft = 0;
                label.style.paddingRight = 0;
                float k = 134f / width;
                label.style.fontSize = Mathf.Max(9f, Mathf.Floor(size * k * 10f) / 10f);
                label.style.letterSpacing = label.resolvedStyle.letterSpacing * k;
            }));
        }

        /// <summary>
        /// The −50% translate centres the element on boardPos whatever its measured size, with no
        /// layout pass needed.
        /// </summary>
        private static void CentreAt(VisualElement el, Vector2 boardPos)
        {
            el.pickingMode = PickingMode.Ignore;
            el.style.position = Position.Absolute;
            el.style.left = boardPos.x;
            el.style.top = boardPos.y;
            el.style.translate = new Translate(Length.Percent(-50f), Length.Percent(-50f));
        }

        /// <summary>
        /// Each node is an element NodeBoxW wide centred horizontally on its web point, whose top
        /// is placed so the glyph box's centre lands on that point; the name hangs below the glyph.
        /// </summary>
        private NodeView MakeNode(IResearchNode d, Arm arm)
        {
            var nv = new NodeView { def = d };
            float radius = NodeRadius(d);
            // The glyph box leaves 4 units around the shape for the stroke: column 0 has radius 29
            // and a 66-unit box.
            float box = 2f * (radius + 4f);
            var pos = B(_web[d.Id]);

            var el = new VisualElement { name = "go-research-node-" + d.Id, pickingMode = PickingMode.Ignore };
            el.style.position = Position.Absolute;
            el.style.width = NodeBoxW;
            el.style.left = pos.x - NodeBoxW * 0.5f;
            el.style.top = pos.y - box * 0.5f;
            el.style.alignItems = Align.Center;

            nv.glyph = new ResearchGlyph(radius, arm.shape, arm.icon, arm.textColour, L("glyph draw")) { name = "go-research-glyph-" + d.Id };
            nv.glyph.style.width = box;
            nv.glyph.style.height = box;
            nv.glyph.style.flexShrink = 0;
            nv.glyph.style.transformOrigin = new TransformOrigin(Length.Percent(50f), Length.Percent(50f), 0f);
            el.Add(nv.glyph);

            // The node's value text is shown inside the glyph only when no icon could be loaded
            // for the arm.
            if (!nv.glyph.HasIcon)
            {
                nv.value = MetaUi.Center(MetaUi.Text(_tree.ValueText(d), MetaUi.Face.Label, 9f, Ink, 0f, false));
                nv.value.style.position = Position.Absolute;
                nv.value.style.left = 0;
                nv.value.style.right = 0;
                nv.value.style.top = 0;
                nv.value.style.bottom = 0;
                nv.value.style.unityTextAlign = TextAnchor.MiddleCenter;
                nv.glyph.Add(nv.value);
            }

            nv.name = MetaUi.Text(d.Name, MetaUi.Face.Strong, 15f, Ink, 0f, true);
            nv.name.style.width = 124;
            nv.name.style.unityTextAlign = TextAnchor.UpperCenter;
            nv.name.style.marginTop = 4;
            // Reads the shared labels toggle, so all panels share the visibility choice.
            nv.name.style.display = ShowLabels() ? DisplayStyle.Flex : DisplayStyle.None;
            el.Add(nv.name);

            string id = d.Id;
            nv.glyph.AddToClassList("pad-map");
            // Stops glyph clicks so they never reach the backdrop's close handler or other
            // listeners.
            nv.glyph.RegisterCallback<ClickEvent>(e => e.StopPropagation());
            // A hold starts only for the left button, outside pad mode, and on an affordable node;
            // HoldTick advances it and cancels it when its conditions lapse.
            nv.glyph.RegisterCallback<PointerDownEvent>(e => SafeExec.Run(L("hold start"), () =>
            {
                if (e.button == 0 && !PadNav.Active && StateOf(d) == NodeState.Affordable)
                {
                    _holdId = id;
                    _holdT = 0f;
                    _holdClock.Dt(0.05f);
                }
            }));
            // Hover is ignored while a drag is actually moving, so sweeping the board under the
            // pointer does not pop cards; in pad mode focus drives hover instead.
            nv.glyph.RegisterCallback<PointerEnterEvent>(_ => SafeExec.Run(L("node hover"), () =>
            {
                if (PadNav.Active) return;
                if (!_dragging || !_dragMoved) Enter(nv);
            }));
            nv.glyph.RegisterCallback<PointerLeaveEvent>(_ => SafeExec.Run(L("node leave"), () =>
            {
                if (!PadNav.Active) Leave(nv);
            }));

            // Registers the glyph for pad navigation: the first callback buys, focus enter scrolls
            // the node into view and shows its card, focus leave hides it, and the last callback
            // supplies hint labels, offering the research hint only while affordable.
            PadNav.Register(nv.glyph,
                () => SafeExec.Run(L("pad buy"), () => TryBuy(id)),
                () => SafeExec.Run(L("pad enter"), () =>
                {
                    // Clearing free pan makes trigger zoom centre on this node again until the
                    // stick is used.
                    KeepInView(_web[nv.def.Id]);
                    _padFreePan = false;
                    Enter(nv);
                }),
                () => SafeExec.Run(L("pad leave"), () => Leave(nv)),
                null, null, null, null, null,
                () => new[]
                {
                    StateOf(d) == NodeState.Affordable ? Loc.T("station.mods.pad_hold_research", "HOLD · RESEARCH") : null,
                    null,
                    null,
                    Loc.T("common.words.close", "CLOSE"),
                });
            // The pad hold needs HoldTotal on an affordable node and zero otherwise.
            PadNav.SetHold(nv.glyph, () => StateOf(d) == NodeState.Affordable ? HoldTotal : 0f, null);

            nv.el = el;
            return nv;
        }

        private VisualElement MakeSidePanel()
        {
            var side = new VisualElement { name = "go-research-side", pickingMode = PickingMode.Ignore };
            side.style.position = Position.Absolute;
            side.style.left = 18;
            side.style.top = 16;
            side.style.width = 330;

            // Each chip's label is discarded except the labels toggle's, which must be rewritten
            // when the toggle flips.
            _closeChip = MakeChip(Loc.T("common.words.close", "CLOSE"), Close, out _);
            side.Add(_closeChip);

            // Flips the shared labels flag and applies it to every node name here.
            var labelsChip = MakeChip(ModTreeScreen.LabelsButtonText(), () =>
            {
                ModTreeScreen.ShowNodeLabels = !ModTreeScreen.ShowNodeLabels;
                ApplyLabelVisibility();
            }, out _labelsTxt);
            labelsChip.style.marginTop = 8;
            side.Add(labelsChip);

            // The respec chip is hidden by PaintRespec whenever the tree cannot respec right now.
            _respecChip = MakeChip(Loc.T("station.mods.respec", "RESPEC"), AskRespec, out _);
            _respecChip.name = "go-research-respec";
            _respecChip.style.marginTop = 8;
            side.Add(_respecChip);
            PaintRespec();

            var legend = MakeLegend();
            if (legend != null) side.Add(legend);
            return side;
        }

        /// <summary>
        /// Builds a framed text button whose frame stroke brightens on hover or pad focus; mouse
        /// and pad activation both play the click sound and then run onClick.
        /// </summary>
        private VisualElement MakeChip(string text, Action onClick, out Label label)
        {
            var chip = new VisualElement();
            chip.style.flexDirection = FlexDirection.Row;
            chip.style.alignSelf = Align.FlexStart;
            chip.style.paddingLeft = 16;
            chip.style.paddingRight = 16;
            chip.style.paddingTop = 8;
            chip.style.paddingBottom = 8;
            chip.style.marginTop = 12;

            var frame = new SlabFrame { Notch = 9f, Stroke = 1.5f, StrokeColor = Edge, FillColor = Panel, TintColor = A(Panel, 0f) };
            frame.Behind(chip);

            label = MetaUi.Text(text, MetaUi.Face.Label, 15f, Ink, 2.5f, false);
            chip.Add(label);

            void Activate()
            {
                GraveyardOrbit.Audio.Sfx.Play("button_click", 0f);
                onClick();
            }

            chip.RegisterCallback<ClickEvent>(e => SafeExec.Run(L("chip click"), () =>
            {
                // Stopped so the click never reaches the scrim's close handler.
                e.StopPropagation();
                Activate();
            }));
            chip.RegisterCallback<PointerEnterEvent>(_ => SafeExec.Run(L("chip hover"), () =>
            {
                frame.StrokeColor = A(Ink, 0.7f);
                GraveyardOrbit.Audio.Sfx.Play("swipe_2", 0f);
            }));
            chip.RegisterCallback<PointerLeaveEvent>(_ => SafeExec.Run(L("chip leave"), () => frame.StrokeColor = Edge));

            PadNav.Register(chip,
                () => SafeExec.Run(L("chip pad"), Activate),
                () => SafeExec.Run(L("chip pad enter"), () => frame.StrokeColor = A(Ink, 0.7f)),
                () => SafeExec.Run(L("chip pad leave"), () => frame.StrokeColor = Edge),
                null, null, null, null, null, null);
            return chip;
        }

        /// <summary>
        /// One legend row per distinct shape used by any arm, sorted by enum value; returns null
        /// when no arm has nodes so no empty box is added.
        /// </summary>
        private VisualElement MakeLegend()
        {
            var shapes = _arms.SelectMany(a => a.defs.Select(_ => a.shape)).Distinct().OrderBy(s => s).ToList();
            if (shapes.Count == 0) return null;

            var legend = new VisualElement { name = "go-research-legend", pickingMode = PickingMode.Ignore };
            legend.style.marginTop = 16;
            legend.style.alignSelf = Align.FlexStart;
            legend.style.paddingLeft = 16;
            legend.style.paddingRight = 20;
            legend.style.paddingTop = 14;
            legend.style.paddingBottom = 10;
            new SlabFrame { Notch = 10f, Stroke = 1.5f, StrokeColor = Edge, FillColor = BoxFill, TintColor = A(Panel, 0f) }.Behind(legend);

            var head = MetaUi.Text(Loc.T("station.mods.legend_head", "NODE KEY"), MetaUi.Face.Heading, 15f, Muted, 3f, false);
            head.style.marginBottom = 8;
            legend.Add(head);

            foreach (var shape in shapes)
            {
                var row = new VisualElement { pickingMode = PickingMode.Ignore };
                row.style.flexDirection = FlexDirection.Row;
                row.style.alignItems = Align.Center;
                row.style.marginBottom = 8;

                var icon = new LegendShape { Kind = shape, Log = L("legend draw") };
                icon.style.width = 34;
                icon.style.height = 34;
                icon.style.flexShrink = 0;
                row.Add(icon);

                var text = MetaUi.Text(_tree.LegendText(shape), MetaUi.Face.Body, 20f, A(Ink, 0.8f), 0f, false);
                text.style.marginLeft = 10;
                // Outside English the legend text may wrap and shrink, since translations can run
                // longer than the panel width.
                if (!Loc.IsEnglish)
                {
                    text.style.whiteSpace = WhiteSpace.Normal;
                    text.style.flexShrink = 1;
                    text.style.minWidth = 0;
                    text.style.paddingRight = 0;
                }
                row.Add(text);
                legend.Add(row);
            }
            return legend;
        }

        /// <summary>
        /// Builds both hint rows; PadOnly is given the pad row, and its callback hides the mouse
        /// row while the pad is active.
        /// </summary>
        private static VisualElement MakeControlHints()
        {
            var root = new VisualElement { name = "go-research-controls", pickingMode = PickingMode.Ignore };
            root.style.position = Position.Absolute;
            root.style.right = EdgeInset;
            root.style.bottom = HintsBottom;

            string pan = Loc.T("station.mods.ctl_pan", "PAN");
            string zoom = Loc.T("station.mods.ctl_zoom", "ZOOM");
            string hold = Loc.T("station.mods.ctl_hold_research", "HOLD TO RESEARCH");

            var mouse = HintRow(
                (new[] { "kbm_mouse_move" }, pan),
                (new[] { "kbm_mouse_scroll_vertical" }, zoom),
                (new[] { "kbm_mouse_left" }, hold));
            var pad = HintRow(
                (new[] { "stick_r" }, pan),
                (new[] { "lt", "rt" }, zoom),
                (new[] { "button_a" }, hold));
            root.Add(mouse);
            root.Add(pad);
            PadNav.PadOnly(pad, on => mouse.style.display = on ? DisplayStyle.None : DisplayStyle.Flex);
            return root;
        }

        /// <summary>
        /// Each item is one or more key glyphs followed by a label; a missing glyph texture leaves
        /// a blank 36 px slot so the spacing stays the same.
        /// </summary>
        private static VisualElement HintRow(params (string[] glyphs, string text)[] items)
        {
            var row = new VisualElement { pickingMode = PickingMode.Ignore };
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;

            foreach (var item in items)
            {
                for (int i = 0; i < item.glyphs.Length; i++)
                {
                    var key = new VisualElement { pickingMode = PickingMode.Ignore };
                    key.style.width = 36;
                    key.style.height = 36;
                    key.style.flexShrink = 0;
                    // The very first key gets no margin, the first key of each later item 26 px,
                    // and extra keys of the same item 2 px, so LT and RT sit together.
                    key.style.marginLeft = row.childCount == 0 ? 0f : i == 0 ? 26f : 2f;
                    var tex = PadNav.Glyph(item.glyphs[i]);
                    if (tex != null) key.style.backgroundImage = new StyleBackground(tex);
                    row.Add(key);
                }

                var label = MetaUi.Text(item.text, MetaUi.Face.Label, 19f, A(Ink, 0.85f), 2f, false);
                label.pickingMode = PickingMode.Ignore;
                label.style.marginLeft = 7;
                row.Add(label);
            }
            return row;
        }

        /// <summary>
        /// The card is positioned absolutely in the viewport and hidden until ShowCard; FillCard
        /// sets its colours and texts per node.
        /// </summary>
        private void BuildCard(VisualElement host)
        {
            var card = new VisualElement { name = "go-research-tip", pickingMode = PickingMode.Ignore };
            card.style.position = Position.Absolute;
            card.style.width = TipW;
            card.style.paddingLeft = 22;
            card.style.paddingRight = 22;
            card.style.paddingTop = 18;
            card.style.paddingBottom = 18;
            // The stroke and tint colours are left for FillCard to set from the hovered node's
            // arm.
            _cardFrame = new SlabFrame { Notch = 16f, Stroke = 2f, FillColor = TipFill };
            _cardFrame.Behind(card);

            var head = new VisualElement { pickingMode = PickingMode.Ignore };
            head.style.flexDirection = FlexDirection.Row;
            head.style.alignItems = Align.Center;
            _tipKind = MetaUi.Text("", MetaUi.Face.Label, 14f, Muted, 3f, false);
            _tipKind.style.flexGrow = 1;
            head.Add(_tipKind);
            _tipPrice = MetaUi.Text("", MetaUi.Face.Strong, 18f, Ink, 0f, false);
            head.Add(_tipPrice);
            card.Add(head);

            _tipName = MetaUi.Text("", MetaUi.Face.Heading, 30f, Color.white, 0.5f, true);
            _tipName.style.marginTop = 6;
            card.Add(_tipName);

            _tipRule1 = Rule();
            card.Add(_tipRule1);

            var tierRow = new VisualElement { pickingMode = PickingMode.Ignore };
            tierRow.style.flexDirection = FlexDirection.Row;
            tierRow.style.alignItems = Align.Center;
            _tipTier = MetaUi.Text("", MetaUi.Face.Label, 15f, Muted, 2.5f, false);
            _tipTier.style.flexGrow = 1;
            tierRow.Add(_tipTier);
            _tipApplies = MetaUi.Text("", MetaUi.Face.Label, 15f, A(Ink, 0.75f), 1.5f, false);
            _tipApplies.style.paddingRight = 0;
            tierRow.Add(_tipApplies);
            card.Add(tierRow);

            _tipRule2 = Rule();
            card.Add(_tipRule2);

            _tipDesc = MetaUi.Text("", MetaUi.Face.Body, 19f, Ink, 0f, true);
            card.Add(_tipDesc);

            var stateRow = new VisualElement { pickingMode = PickingMode.Ignore };
            stateRow.style.flexDirection = FlexDirection.Row;
            stateRow.style.alignItems = Align.Center;
            stateRow.style.marginTop = 12;
            _tipKey = new VisualElement { pickingMode = PickingMode.Ignore };
            _tipKey.style.width = 30;
            _tipKey.style.height = 30;
            _tipKey.style.marginRight = 8;
            _tipKey.style.flexShrink = 0;
            stateRow.Add(_tipKey);
            _tipState = MetaUi.Text("", MetaUi.Face.Strong, 17f, Muted, 0f, true);
            _tipState.style.flexShrink = 1;
            stateRow.Add(_tipState);
            card.Add(stateRow);

            // A thin track whose fill width is set by HoldTick as a percentage of hold progress.
            _tipHoldTrack = new VisualElement { pickingMode = PickingMode.Ignore };
            _tipHoldTrack.style.height = 5;
            _tipHoldTrack.style.marginTop = 10;
            _tipHoldTrack.style.backgroundColor = new Color(1f, 1f, 1f, 0.08f);
            _tipHoldFill = new VisualElement { pickingMode = PickingMode.Ignore };
            _tipHoldFill.style.height = Length.Percent(100f);
            _tipHoldFill.style.width = 0;
            _tipHoldFill.style.backgroundColor = Green;
            _tipHoldTrack.Add(_tipHoldFill);
            card.Add(_tipHoldTrack);

            card.style.display = DisplayStyle.None;
            // Class hook that pad navigation styling can target.
            card.AddToClassList("pad-overlay");
            host.Add(card);
            _card = card;
        }

        /// <summary>
        /// A 1-px divider with 12 px above and below; its colour is set per node in FillCard.
        /// </summary>
        private static VisualElement Rule()
        {
            return new VisualElement
            {
                pickingMode = PickingMode.Ignore,
                style = { height = 1f, marginTop = 12f, marginBottom = 12f },
            };
        }

        // ---------- view ----------

        private Vector2 ViewSize()
        {
            // Returns zero before the viewport has a resolved layout (NaN size); callers treat
            // anything under 2 px as not ready and skip.
            if (_viewport == null) return Vector2.zero;
            var r = _viewport.layout;
            if (float.IsNaN(r.width) || float.IsNaN(r.height)) return Vector2.zero;
            return new Vector2(r.width, r.height);
        }

        /// <summary>
        /// Picks the zoom that fits the content box on its tighter axis: a 1600 × 900 viewport and
        /// a 1400 × 1500 box give min(1.14, 0.6) = 0.6, inside the 0.30 to 0.62 clamp.
        /// </summary>
        private float FitZoom(Vector2 vs)
        {
            return Mathf.Clamp(Mathf.Min(vs.x / _contentBox.width, vs.y / _contentBox.height), FitZoomMin, FitZoomMax);
        }

        private float MinZoom()
        {
            return Mathf.Min(_fitZoom * ZoomOutRatio, 1.6f);
        }

        /// <summary>
        /// Resets zoom and centre to fit the whole web; also records the fit zoom that MinZoom
        /// scales from.
        /// </summary>
        private void FitNow()
        {
            var vs = ViewSize();
            if (_board == null || vs.x < 2f || vs.y < 2f) return;
            _zoom = _fitZoom = FitZoom(vs);
            _centre = _contentBox.center;
            ApplyView();
        }

        /// <summary>
        /// Clamps the centre so at least a quarter of the smaller viewport side still shows
        /// content, then applies the transform: with a 1600 × 900 viewport, keep = 225 px and the
        /// content box edge can slide no closer than 225 px from the opposite viewport edge.
        /// </summary>
        private void ApplyView()
        {
            if (_board == null) return;
            var vs = ViewSize();
            if (vs.x < 2f) return;

            float keep = Mathf.Min(vs.x, vs.y) * KeepOnScreen;
            float padX = Mathf.Max(0f, vs.x * 0.5f - keep) / _zoom;
            float padY = Mathf.Max(0f, vs.y * 0.5f - keep) / _zoom;
            _centre.x = Mathf.Clamp(_centre.x, _contentBox.xMin - padX, _contentBox.xMax + padX);
            _centre.y = Mathf.Clamp(_centre.y, _contentBox.yMin - padY, _contentBox.yMax + padY);

            // Chosen so the board point under _centre lands at the viewport centre after scaling.
            var offset = vs * 0.5f - B(_centre) * _zoom;
            _board.style.translate = new Translate(offset.x, offset.y);
            _board.style.scale = new Scale(new Vector3(_zoom, _zoom, 1f));
            // Keeps the hover card beside its node after every view change.
            FollowCard();
        }

        /// <summary>
        /// Inverse of the board transform in web units: the centre maps to the viewport's middle
        /// and each web unit spans _zoom pixels.
        /// </summary>
        private Vector2 WebToViewport(Vector2 web)
        {
            return ViewSize() * 0.5f + (web - _centre) * _zoom;
        }

        /// <summary>
        /// Cancels any coast or earlier animation, then eases to the target over AnimDur; without a
        /// panel it jumps straight there since scheduling would never run.
        /// </summary>
        private void AnimateTo(float zoom, Vector2 centre)
        {
            _coasting = false;
            _anim?.Pause();
            _anim = null;
            if (_viewport == null || _viewport.panel == null)
            {
                _zoom = zoom;
                _centre = centre;
                ApplyView();
                return;
            }

            float z0 = _zoom;
            var c0 = _centre;
            float t0 = Now;
            IVisualElementScheduledItem anim = null;
            // Runs every frame; the check against _anim lets a newer animation, a drag or a zoom
            // silently stop this one.
            anim = _viewport.schedule.Execute(() => SafeExec.Run(L("view anim"), () =>
            {
                if (_closed || _anim != anim)
                {
                    anim?.Pause();
                    return;
                }
                float t = Mathf.Clamp01((Now - t0) / AnimDur);
                // Cubic ease-in-out: k = 4t³ for the first half, then 1 − (2 − 2t)³ / 2, so both
                // ends move slowly.
                float k = t < 0.5f ? 4f * t * t * t : 1f - Mathf.Pow(-2f * t + 2f, 3f) * 0.5f;
                // Zoom is interpolated in log space so scale changes evenly: from 0.3 to 1.2 the
                // halfway value is 0.6, not 0.75.
                _zoom = Mathf.Exp(Mathf.Lerp(Mathf.Log(z0), Mathf.Log(zoom), k));
                _centre = Vector2.Lerp(c0, centre, k);
                ApplyView();
                if (t >= 1f)
                {
                    anim.Pause();
                    _anim = null;
                }
            })).Every(0);
            _anim = anim;
        }

        /// <summary>
        /// Scrolls only when the point lies outside the central 70% of the viewport, so moving pad
        /// focus among visible nodes keeps the view still.
        /// </summary>
        private void KeepInView(Vector2 web)
        {
            var vs = ViewSize();
            if (vs.x < 2f) return;
            var p = WebToViewport(web);
            if (p.x > vs.x * 0.15f && p.x < vs.x * 0.85f && p.y > vs.y * 0.15f && p.y < vs.y * 0.85f) return;
            _userMoved = true;
            AnimateTo(_zoom, web);
        }

        /// <summary>
        /// Polled every 16 ms while a pad is present, independently of pad navigation mode.
        /// </summary>
        private void PadView()
        {
            if (_closed || !GraveyardOrbit.In.PadPresent) return;
            var vs = ViewSize();
            if (vs.x < 2f) return;

            var stick = GraveyardOrbit.In.PadRightStick;
            if (stick.sqrMagnitude > 0.0001f)
            {
                _coasting = false;
                _anim?.Pause();
                _anim = null;
                // Stick y is negated because UI y grows downward; the step scales with the visible
                // width in web units, so panning feels the same at any zoom.
                _centre += new Vector2(stick.x, -stick.y) * (vs.x / _zoom) * PadPanRate;
                _userMoved = true;
                _padFreePan = true;
                ApplyView();
            }

            // Boost zooms in and brake zooms out; holding both cancels out.
            float dir = (GraveyardOrbit.In.PadBoostHeld ? 1f : 0f) - (GraveyardOrbit.In.PadBrakeHeld ? 1f : 0f);
            if (dir != 0f) ZoomAt(PadFocal(vs), Mathf.Pow(PadZoomRate, dir * 0.016f));
        }

        // Zoom about the focused node while it is on screen, else about the viewport centre.
        private Vector2 PadFocal(Vector2 vs)
        {
            // After the stick has panned, zoom stays about the screen centre rather than jumping
            // back to the focused node.
            if (_padFreePan) return vs * 0.5f;
            var focused = PadNav.Focused;
            if (focused != null)
            {
                foreach (var nv in _order)
                {
                    if (nv.glyph != focused) continue;
                    var p = WebToViewport(_web[nv.def.Id]);
                    // A focused node off screen falls through to the centre so zooming does not
                    // pull in an invisible anchor.
                    if (p.x >= 0f && p.y >= 0f && p.x <= vs.x && p.y <= vs.y) return p;
                    break;
                }
            }
            return vs * 0.5f;
        }

        /// <summary>
        /// Zooms while keeping the web point under viewportPos fixed on screen: centre (0,0), zoom
        /// 0.5, viewport 1000 × 800 and cursor (700, 400) give anchor (400, 0); doubling to zoom 1
        /// moves the centre to (200, 0), and the anchor still lands at x = 700.
        /// </summary>
        private void ZoomAt(Vector2 viewportPos, float factor)
        {
            var vs = ViewSize();
            if (vs.x < 2f) return;
            _coasting = false;
            _anim?.Pause();
            _anim = null;
            var anchor = _centre + (viewportPos - vs * 0.5f) / _zoom;
            // The factor is applied and clamped before the centre is solved, so at a limit the
            // anchor still stays put.
            _zoom = Mathf.Clamp(_zoom * factor, MinZoom(), 1.6f);
            _centre = anchor - (viewportPos - vs * 0.5f) / _zoom;
            _userMoved = true;
            ApplyView();
        }

        // ---------- drag / coast ----------

        private void AddDragSample(Vector2 p)
        {
            // Trims the oldest samples while the second is already older than the window, so one
            // sample just before the window is kept as a baseline for ReleaseVelocity.
            float now = Now;
            _dragSamples.Add((now, p));
            while (_dragSamples.Count > 2 && now - _dragSamples[1].t > VelWindow) _dragSamples.RemoveAt(0);
        }

        /// <summary>
        /// Returns zero when the last sample is older than the window, meaning the pointer paused
        /// before release; otherwise measures from the sample just before the first in-window one:
        /// 300 px over 0.1 s gives 3000 px/s.
        /// </summary>
        private Vector2 ReleaseVelocity(Vector2 upPos)
        {
            float now = Now;
            if (_dragSamples.Count == 0 || now - _dragSamples[_dragSamples.Count - 1].t > VelWindow) return Vector2.zero;

            var from = _dragSamples[0];
            for (int i = 0; i < _dragSamples.Count; i++)
            {
                if (now - _dragSamples[i].t <= VelWindow)
                {
                    from = i > 0 ? _dragSamples[i - 1] : _dragSamples[i];
                    break;
                }
            }

            float dt = now - from.t;
            // Less than 8 ms of history is too short to trust and gives no coast.
            if (dt < 0.008f) return Vector2.zero;
            return Vector2.ClampMagnitude((upPos - from.p) / dt, CoastMaxPx);
        }

        private void StopCoast()
        {
            if (!_coasting) return;
            _coasting = false;
            _anim?.Pause();
            _anim = null;
        }

        /// <summary>
        /// Coasts in screen pixels per second: each frame ModTreeScreen.CoastStep returns a pixel
        /// step and updates vel by reference, and the centre moves opposite to it just as a drag
        /// does; dt is capped at 0.1 s so a frame hitch cannot jump the view.
        /// </summary>
        private void StartCoast(Vector2 screenVel)
        {
            // Releases slower than 48 px/s leave the view where it was dropped.
            if (_viewport == null || _viewport.panel == null || screenVel.magnitude < CoastStartPx) return;
            _anim?.Pause();
            _coasting = true;

            var vel = screenVel;
            float tPrev = Now;
            IVisualElementScheduledItem anim = null;
            anim = _viewport.schedule.Execute(() => SafeExec.Run(L("coast"), () =>
            {
                if (_closed || _anim != anim)
                {
                    anim?.Pause();
                    return;
                }
                float now = Now;
                float dt = Mathf.Min(now - tPrev, 0.1f);
                tPrev = now;
                var before = _centre;
                var step = ModTreeScreen.CoastStep(ref vel, dt);
                _centre -= step / _zoom;
                ApplyView();
                // A clamped axis stops coasting on that axis.
                if (!Mathf.Approximately(_centre.x, before.x - step.x / _zoom)) vel.x = 0f;
                if (!Mathf.Approximately(_centre.y, before.y - step.y / _zoom)) vel.y = 0f;
                if (vel.magnitude < CoastStopPx) StopCoast();
            })).Every(0);
            _anim = anim;
        }

        /// <summary>
        /// Checks by screen bounds as well as by ancestry, since the overlay and its children
        /// ignore picking and a press over them may target the viewport instead.
        /// </summary>
        private bool InOverlayUi(IEventHandler target, Vector2 panelPos)
        {
            foreach (var el in new[] { _side, _controls })
            {
                if (el != null && el.resolvedStyle.display != DisplayStyle.None && el.worldBound.Contains(panelPos))
                    return true;
            }
            for (var e = target as VisualElement; e != null && e != _viewport; e = e.parent)
            {
                if (e == _side || e == _controls) return true;
            }
            return false;
        }

        /// <summary>
        /// The handlers trickle down so the viewport sees presses before the glyphs do; any of the
        /// three main buttons can drag.
        /// </summary>
        private void AttachPanZoom()
        {
            var vp = _viewport;

            vp.RegisterCallback<PointerDownEvent>(e => SafeExec.Run(L("drag start"), () =>
            {
                if (e.button != 0 && e.button != 1 && e.button != 2) return;
                // Presses on the side panel or hints must not start a drag.
                if (InOverlayUi(e.target, (Vector2)e.position)) return;
                StopCoast();
                _dragging = true;
                _dragMoved = false;
                _dragStart = (Vector2)e.position;
                _dragCentre0 = _centre;
                _dragSamples.Clear();
                // The press point is the first velocity sample.
                AddDragSample((Vector2)e.position);
            }), TrickleDown.TrickleDown);

            vp.RegisterCallback<PointerMoveEvent>(e => SafeExec.Run(L("drag"), () =>
            {
                if (!_dragging) return;
                AddDragSample((Vector2)e.position);
                var delta = (Vector2)e.position - _dragStart;
                // Below the threshold nothing moves, so a hold on a node is not broken by jitter.
                if (!_dragMoved && delta.sqrMagnitude < DragThresholdSq) return;
                if (!_dragMoved)
                {
                    _dragMoved = true;
                    _userMoved = true;
                    _anim?.Pause();
                    _anim = null;
                    // Capturing keeps move and up events coming after the pointer leaves the
                    // viewport; the card is hidden because its node is sliding away.
                    vp.CapturePointer(e.pointerId);
                    HideCard();
                }
                // Computed from the drag's start centre rather than accumulated, so rounding
                // cannot build up over a long drag.
                _centre = _dragCentre0 - delta / _zoom;
                ApplyView();
            }), TrickleDown.TrickleDown);

            vp.RegisterCallback<PointerUpEvent>(e => SafeExec.Run(L("drag end"), () =>
            {
                if (!_dragging) return;
                _dragging = false;
                if (vp.HasPointerCapture(e.pointerId)) vp.ReleasePointer(e.pointerId);
                // Only a real drag coasts; a plain click releases without moving the view.
                if (_dragMoved) StartCoast(ReleaseVelocity((Vector2)e.position));
                _dragSamples.Clear();
                // The click that ends a drag must not reach the nodes, so clear the flag a frame later.
                if (_dragMoved)
                    vp.schedule.Execute(() => SafeExec.Run(L("drag clear"), () => _dragMoved = false)).StartingIn(1);
            }), TrickleDown.TrickleDown);

            vp.RegisterCallback<WheelEvent>(e => SafeExec.Run(L("wheel zoom"), () =>
            {
                // Positive y zooms out: a delta of 3 clamps to 1.5 notches and gives a factor of
                // 1.3^−1.5 ≈ 0.675.
                float notches = Mathf.Clamp(e.delta.y, -WheelClamp, WheelClamp);
                if (Mathf.Abs(notches) < 0.001f) return;
                HideCard();
                ZoomAt(vp.WorldToLocal(e.mousePosition), Mathf.Pow(WheelStep, -notches));
                // Stopped so the wheel does not also scroll anything behind the panel.
                e.StopPropagation();
            }));
        }

        // ---------- labels / hover ----------

        private void ApplyLabelVisibility()
        {
            // Applies the shared flag to every node name and updates the toggle chip's wording.
            var display = ShowLabels() ? DisplayStyle.Flex : DisplayStyle.None;
            foreach (var nv in _order) nv.name.style.display = display;
            if (_labelsTxt != null) _labelsTxt.text = ModTreeScreen.LabelsButtonText();
        }

        private static bool ShowLabels()
        {
            // Falls back to showing labels if reading the shared flag throws.
            try
            {
                return ModTreeScreen.ShowNodeLabels;
            }
            catch (Exception)
            {
                return true;
            }
        }

        private void Enter(NodeView nv)
        {
            nv.hover = true;
            // Locked nodes hover silently.
            if (StateOf(nv.def) != NodeState.Locked) GraveyardOrbit.Audio.Sfx.Play("swipe_2", 0f);
            StyleNode(nv, true);
            // The hover twist alternates direction between successive hovers.
            _twistSign = -_twistSign;
            NodeFx.TwistIn(nv.glyph, 1.12f, 5f * _twistSign);
            ShowCard(nv);
        }

        private void Leave(NodeView nv)
        {
            nv.hover = false;
            StyleNode(nv, true);
            NodeFx.TwistOut(nv.glyph);
            // Only hides the card if it belongs to this node, so leaving one node after entering
            // another keeps the new card.
            if (_hoverId == nv.def.Id) HideCard();
        }

        // ---------- card ----------

        private bool CardShown => _card != null && _hoverId != null && _card.style.display.value == DisplayStyle.Flex;

        /// <summary>
        /// The first placement may use the fallback height because the card has not laid out yet; a
        /// second placement 1 ms later uses its real height.
        /// </summary>
        private void ShowCard(NodeView nv)
        {
            var def = nv?.def;
            if (_card == null || def == null) return;
            string id = def.Id;
            _hoverId = id;
            FillCard(def);
            _card.style.display = DisplayStyle.Flex;
            PositionCard(nv.glyph);
            PlayCardPop();
            // Place again once the card has laid out its real height.
            _card.schedule.Execute(() => SafeExec.Run(L("card place"), () =>
            {
                if (!_closed && CardShown && _hoverId == id) PositionCard(nv.glyph);
            })).StartingIn(1);
        }

        /// <summary>
        /// Fades and shrinks the card over TipHideDur, then sets display none about 10 ms after the
        /// fade ends unless a newer show or hide has bumped the token; a card never shown or
        /// detached hides at once.
        /// </summary>
        private void HideCard()
        {
            bool wasShown = CardShown;
            _hoverId = null;
            if (_card == null) return;
            int token = ++_tipToken;
            if (!wasShown || _card.panel == null)
            {
                _card.style.display = DisplayStyle.None;
                return;
            }

            var tip = _card;
            tip.style.transitionProperty = new List<StylePropertyName> { "scale", "rotate", "opacity" };
            tip.style.transitionDuration = new List<TimeValue>
            {
                new TimeValue(TipHideDur, TimeUnit.Second),
                new TimeValue(TipHideDur, TimeUnit.Second),
                new TimeValue(TipHideDur, TimeUnit.Second),
            };
            tip.style.transitionTimingFunction = new List<EasingFunction>
            {
                new EasingFunction(EasingMode.EaseIn),
                new EasingFunction(EasingMode.EaseIn),
                new EasingFunction(EasingMode.EaseIn),
            };
            tip.style.scale = new Scale(new Vector3(0.95f, 0.95f, 1f));
            tip.style.opacity = 0f;
            tip.schedule.Execute(() => SafeExec.Run(L("card hide"), () =>
            {
                if (token == _tipToken) tip.style.display = DisplayStyle.None;
            })).StartingIn(Mathf.RoundToInt(TipHideDur * 1000f) + 10);
        }

        /// <summary>
        /// Converts the node's world bounds into the card host's local space before placing.
        /// </summary>
        private void PositionCard(VisualElement nodeEl)
        {
            var host = _card?.parent;
            if (host == null || nodeEl == null) return;
            var hostRect = host.worldBound;
            var nodeRect = nodeEl.worldBound;
            if (hostRect.width < 1f || hostRect.height < 1f) return;
            PlaceCard(new Rect(nodeRect.x - hostRect.x, nodeRect.y - hostRect.y, nodeRect.width, nodeRect.height),
                new Vector2(hostRect.width, hostRect.height));
        }

        /// <summary>
        /// Places the card from the node's web position instead of world bounds, since those lag
        /// during pan and zoom; the size is scaled by zoom and by the 1.12 hover twist, and it only
        /// runs while the card lives in the viewport.
        /// </summary>
        private void FollowCard()
        {
            NodeView nv;
            if (!CardShown || !_nodes.TryGetValue(_hoverId, out nv) || _card.parent != _viewport) return;
            var centre = WebToViewport(_web[nv.def.Id]);
            var half = new Vector2(nv.glyph.layout.width, nv.glyph.layout.height) * 0.5f * _zoom * (nv.hover ? 1.12f : 1f);
            if (half.x > 0f) PlaceCard(new Rect(centre - half, half * 2f), ViewSize());
        }

        /// <summary>
        /// Prefers the right of the node and flips left when the card would cross the right margin:
        /// with a 1600 px host and a node ending at 1300, 1300 + 18 + 440 exceeds 1588, so the card
        /// goes to the node's left; both coordinates are then clamped inside the margins.
        /// </summary>
        private void PlaceCard(Rect node, Vector2 hostSize)
        {
            if (hostSize.x < 1f || hostSize.y < 1f) return;
            float height = _card.worldBound.height > 1f ? _card.worldBound.height : TipFallbackH;
            float right = node.x + node.width;
            float left = right + TipGap + TipW <= hostSize.x - TipMargin ? right + TipGap : node.x - TipGap - TipW;
            left = Mathf.Clamp(left, TipMargin, Mathf.Max(TipMargin, hostSize.x - TipW - TipMargin));
            float top = Mathf.Clamp(node.y, TipMargin, Mathf.Max(TipMargin, hostSize.y - height - TipMargin));
            _card.style.left = left;
            _card.style.top = top;
            // The transform origin sits on the card edge facing the node, at the node's centre
            // height, so the pop grows out of the node.
            float pivotY = Mathf.Clamp(node.y + node.height * 0.5f - top, 0f, height);
            _card.style.transformOrigin = new TransformOrigin(Length.Percent(left >= right ? 0f : 100f), pivotY, 0f);
        }

        // ---------- hold / buy ----------

        private void HoldTick()
        {
            // Cancels a mouse hold when the button is released, a drag starts, hover moves to
            // another node or pad mode takes over; otherwise accumulates time and buys once
            // HoldTotal is reached, resetting the bar.
            if (_closed) return;
            float dt = _holdClock.Dt(0.05f);
            float progress = 0f;

            if (_holdId != null)
            {
                if (!GraveyardOrbit.In.LeftHeld || _dragMoved || _hoverId != _holdId || PadNav.Active)
                {
                    _holdId = null;
                }
                else
                {
                    _holdT += dt;
                    progress = Mathf.Clamp01((_holdT - HoldDead) / (HoldTotal - HoldDead));
                    if (_holdT >= HoldTotal)
                    {
                        string id = _holdId;
                        _holdId = null;
                        progress = 0f;
                        TryBuy(id);
                    }
                }
            }
            else
            {
                NodeView nv;
                // In pad mode the bar mirrors PadNav's own hold progress, but only for the node
                // whose card is up and which has focus.
                if (PadNav.Active && _hoverId != null && _nodes.TryGetValue(_hoverId, out nv) && PadNav.Focused == nv.glyph)
                    progress = PadNav.HoldAProgress;
            }

            if (_tipHoldFill != null) _tipHoldFill.style.width = Length.Percent(progress * 100f);
        }

        /// <summary>
        /// Rechecks state and CanBuy at purchase time, since affordability can change between the
        /// press and the end of the hold.
        /// </summary>
        private void TryBuy(string id)
        {
            if (_closed) return;
            var def = _tree.Get(id);
            if (def == null || StateOf(def) != NodeState.Affordable || !_tree.CanBuy(id, out _)) return;

            // Any crossing or fill still running is finished first, so only one purchase animates
            // at a time.
            CompleteFillNow();
            NodeView nv;
            _nodes.TryGetValue(id, out nv);
            bool animate = nv != null && _fx != null && nv.glyph.panel != null;
            var lockedBefore = new List<string>();
            if (animate)
            {
                // The locked set before buying is compared with the set after, to find which nodes
                // this purchase unlocks.
                lockedBefore.AddRange(_order.Where(n => StateOf(n.def) == NodeState.Locked).Select(n => n.def.Id));
                // Set before Buy, so any refresh during or after the purchase still draws the node
                // unowned and its links unchanged until the crossing lands.
                _fillId = id;
            }

            // A failed buy clears the pending fill and restyles from the tree's real state.
            if (!_tree.Buy(id))
            {
                _fillId = null;
                RefreshAll();
                return;
            }
            // Records the new balances so the poll does not refresh a second time for this
            // purchase.
            _tokenSig = TokenSig();

            if (animate)
            {
                // Nodes this purchase unlocks stay drawn locked until the crossing lands.
                foreach (var lockedId in lockedBefore)
                    if (StateOf(_nodes[lockedId].def) != NodeState.Locked) _heldLocked.Add(lockedId);
                // Starts the crossing; RefreshAll then draws with the pending overrides in place.
                StartFill(nv);
            }
            RefreshAll();

            if (nv != null && nv.glyph.panel != null)
            {
                GraveyardOrbit.Audio.Sfx.Play("node_purchase", 0f);
                // Without an animation the punch and burst play right away; otherwise LandSweep
                // plays them.
                if (!animate) LandPurchase(nv);
            }
        }

        /// <summary>
        /// One crossing edge runs from each owned parent to the node, or from the end of the arm's
        /// spoke for a node without parents; unowned or unplaced parents get none.
        /// </summary>
        private void StartFill(NodeView nv)
        {
            _sweepEdges.Clear();
            var arm = ArmOf(nv.def);
            var colour = arm != null ? arm.textColour : Ink;
            var to = B(_web[nv.def.Id]);
            foreach (var parent in ParentsOf(nv.def))
            {
                Vector2 from;
                if (parent == RootParent)
                {
                    from = B(arm != null ? arm.dir * SpokeR : Vector2.zero);
                }
                else
                {
                    Vector2 web;
                    if (!_tree.IsOwned(parent) || !_web.TryGetValue(parent, out web)) continue;
                    from = B(web);
                }
                _sweepEdges.Add((from, to, colour));
            }
            // Timing starts here; TickFx lands the sweep after SweepDur.
            _fillT0 = Now;
            _links?.MarkDirtyRepaint();
            EnsureFxTick();
        }

        /// <summary>
        /// Clears the pending fill so StyleNode draws the node owned, plays its punch and burst,
        /// starts the glyph fill from zero, and releases held nodes with a fade from 0.3 to full
        /// opacity.
        /// </summary>
        private void LandSweep()
        {
            string id = _fillId;
            _fillId = null;
            _sweepEdges.Clear();
            _links?.MarkDirtyRepaint();

            NodeView nv;
            if (id != null && _nodes.TryGetValue(id, out nv))
            {
                StyleNode(nv, true);
                LandPurchase(nv);
                nv.glyph.FillK = 0f;
                _nodeFill = nv;
                _nodeFillT0 = Now;
            }

            foreach (var heldId in _heldLocked)
            {
                NodeView held;
                if (!_nodes.TryGetValue(heldId, out held)) continue;
                StyleNode(held, true);
                var el = held.el;
                el.style.transitionProperty = new List<StylePropertyName> { "opacity" };
                // A zero duration applies the 0.3 opacity at once; the 300 ms ease-out is set 16
                // ms later so it animates from that value.
                el.style.transitionDuration = new List<TimeValue> { new TimeValue(0f) };
                el.style.opacity = 0.3f;
                el.schedule.Execute(() =>
                {
                    el.style.transitionDuration = new List<TimeValue> { new TimeValue(0.3f, TimeUnit.Second) };
                    el.style.transitionTimingFunction = new List<EasingFunction> { new EasingFunction(EasingMode.EaseOut) };
                    el.style.opacity = 1f;
                }).StartingIn(16);
            }
            _heldLocked.Clear();
        }

        /// <summary>
        /// Skipped for glyphs that are not in a panel.
        /// </summary>
        private void LandPurchase(NodeView nv)
        {
            if (nv.glyph.panel == null) return;
            // Scales from the current hover scale so the punch does not jump the twisted glyph
            // back to 1.
            NodeFx.Punch(nv.glyph, nv.hover ? 1.12f : 1f, 0.84f, -8f, 0.32f);
            var arm = ArmOf(nv.def);
            var shape = arm == null ? ResearchShape.Square : arm.shape;
            GraveyardOrbit.UI.NodeFxBurst.Play(nv.glyph, nv.glyph.Tint, BurstShapeOf(shape), _viewport);
        }

        /// <summary>
        /// Finishes any running crossing and fill at once, leaving the node fully owned.
        /// </summary>
        private void CompleteFillNow()
        {
            if (_fillId != null) LandSweep();
            if (_nodeFill != null)
            {
                _nodeFill.glyph.FillK = 1f;
                _nodeFill = null;
            }
        }

        /// <summary>
        /// The fx tick is created once and then only resumed, since TickFx pauses it when idle.
        /// </summary>
        private void EnsureFxTick()
        {
            if (_fx == null) return;
            if (_fxTick == null)
            {
                _fxTick = _fx.schedule.Execute(() => SafeExec.Run(L("fx"), TickFx)).Every(16);
                return;
            }
            if (!_fxTick.isActive) _fxTick.Resume();
        }

        /// <summary>
        /// Lands the sweep after SweepDur, advances the glyph fill over NodeFillDur, repaints the
        /// crossing, and pauses itself once both are done.
        /// </summary>
        private void TickFx()
        {
            float now = Now;
            if (_fillId != null && now - _fillT0 >= SweepDur) LandSweep();
            if (_nodeFill != null)
            {
                float k = Mathf.Clamp01((now - _nodeFillT0) / NodeFillDur);
                _nodeFill.glyph.FillK = k;
                if (k >= 1f) _nodeFill = null;
            }
            _fx?.MarkDirtyRepaint();
            if (_fillId == null && _nodeFill == null) _fxTick?.Pause();
        }

        /// <summary>
        /// Runs on tree notifications; ignored after Close.
        /// </summary>
        private void OnChanged()
        {
            SafeExec.Run(L("changed"), () =>
            {
                if (!_closed) RefreshAll();
            });
        }

        /// <summary>
        /// StyleNode without force skips nodes whose drawn state is unchanged, so a refresh
        /// repaints only what moved; an open card is refilled and re-placed a frame later after its
        /// text changes height.
        /// </summary>
        private void RefreshAll()
        {
            if (_closed) return;
            foreach (var nv in _order) StyleNode(nv, false);
            _links?.MarkDirtyRepaint();
            PaintRespec();
            if (CardShown)
            {
                FillCard(_tree.Get(_hoverId));
                string id = _hoverId;
                _card.schedule.Execute(() => SafeExec.Run(L("card refit"), () =>
                {
                    if (!_closed && _hoverId == id) FollowCard();
                })).StartingIn(1);
            }
        }

        // ---------- respec ----------

        private void PaintRespec()
        {
            // Shown only while the tree reports respec is possible for the current game state.
            if (_respecChip == null) return;
            _respecChip.style.display = _tree.CanRespec(GraveyardOrbit.GameState.I) ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// Cancels any hold and hides the card, then asks for confirmation; the refund preview is
        /// computed now, before confirmation.
        /// </summary>
        private void AskRespec()
        {
            var state = GraveyardOrbit.GameState.I;
            if (_closed || _scrim == null || !_tree.CanRespec(state)) return;
            // A pending hold would otherwise keep running under the dialog.
            _holdId = null;
            HideCard();

            TerminalUi.Confirm(_scrim, RespecConfirmName, Ink, _tree.RespecTitle,
                RespecMessage(_tree.PreviewRefund(state)),
                Loc.T("station.mods.respec_confirm", "RESPEC"),
                () => SafeExec.Run(L("respec"), () =>
                {
                    if (_closed) return;
                    _tree.Respec(GraveyardOrbit.GameState.I);
                    _tokenSig = TokenSig();
                    RefreshAll();
                    if (PadNav.Active)
                    {
                        var target = _order.FirstOrDefault(n => StateOf(n.def) == NodeState.Affordable)
                            ?? _order.FirstOrDefault();
                        var focus = target?.glyph ?? _closeChip;
                        if (focus != null) PadNav.FocusOn(focus);
                    }
                }));
            // Brought forward after creation so it sits above the card and overlay.
            _scrim.Q<VisualElement>(RespecConfirmName)?.BringToFront();
        }

        /// <summary>
        /// Lists the refund in wallet order with singular or plural names, as "1 &lt;name&gt;, 3
        /// &lt;plural&gt;"; an empty refund uses the fallback line.
        /// </summary>
        private string RespecMessage(Dictionary<string, int> refund)
        {
            var parts = new List<string>();
            foreach (var key in ShardOrder(refund.Keys))
            {
                int n = refund[key];
                parts.Add(n + " " + (n == 1 ? ColourTokens.Name(key) : ColourTokens.NamePlural(key)));
            }
            string back = parts.Count > 0
                ? string.Join(", ", parts)
                : Loc.T("graveoverhaul.research.respec_nothing_back", "no shards (every price rounds down to nothing)");
            return _tree.RespecBody(back);
        }

        /// <summary>
        /// Orders keys by their index in the wallet, with keys not in the wallet last in ordinal
        /// string order.
        /// </summary>
        private static IEnumerable<string> ShardOrder(IEnumerable<string> keys)
        {
            return keys.ToList()
                .OrderBy(k =>
                {
                    int i = Array.IndexOf(ColourTokens.Wallet, k);
                    return i >= 0 ? i : int.MaxValue;
                })
                .ThenBy(k => k, StringComparer.Ordinal);
        }

        /// <summary>
        /// Idempotent; stops all scheduled work before removing the scrim so no tick runs against a
        /// detached panel, then hands pad focus back if that element is still attached and runs the
        /// closed callback last.
        /// </summary>
        private void Close()
        {
            if (_closed) return;
            _closed = true;
            _tree.Unsubscribe(OnChanged);
            _poll?.Pause();
            _poll = null;
            _holdTick?.Pause();
            _holdTick = null;
            _fxTick?.Pause();
            _fxTick = null;
            _padTick?.Pause();
            _padTick = null;
            _anim?.Pause();
            _anim = null;
            _coasting = false;
            _dragging = false;
            _holdId = null;
            _scrim?.RemoveFromHierarchy();
            // Clears the static slot only if it still points here, so a newer panel's slot is left
            // alone.
            if (_open == this) _open = null;
            if (PadNav.Active && _returnFocus?.panel != null) PadNav.FocusOn(_returnFocus);
            if (_onClosed != null) SafeExec.Run(L("closed handler"), _onClosed);
        }

        // ---------- state ----------

        private NodeState StateOf(IResearchNode d)
        {
            // Precedence is owned, then locked (any parent unowned), then unaffordable (any price
            // entry not covered), then affordable; a node with no parents and an empty price is
            // affordable, and no game state means locked.
            if (d == null || GraveyardOrbit.GameState.I == null) return NodeState.Locked;
            if (_tree.IsOwned(d.Id)) return NodeState.Owned;
            if (d.Parents.Any(p => !_tree.IsOwned(p))) return NodeState.Locked;
            if (d.Price.Any(kv => !ColourTokens.CanAfford(kv.Key, kv.Value))) return NodeState.Unaffordable;
            return NodeState.Affordable;
        }

        private EdgeState EdgeStateOf(string parentId, IResearchNode child)
        {
            // The virtual root counts as owned, so top nodes' spokes are always at least
            // available.
            bool parentOwned = parentId == RootParent || _tree.IsOwned(parentId);
            if (parentOwned && _tree.IsOwned(child.Id)) return EdgeState.Owned;
            if (!parentOwned) return EdgeState.Locked;
            return EdgeState.Available;
        }

        // The edge state as drawn: while a crossing runs, the bought node's links and the links
        // leaving it still show their pre-purchase state.
        private EdgeState Look(string pid, IResearchNode d)
        {
            var state = EdgeStateOf(pid, d);
            if (_fillId == null) return state;
            // The bought node's incoming links still show available while its crossing runs.
            if (d.Id == _fillId && state == EdgeState.Owned) return EdgeState.Available;
            // Links leaving the bought node still show locked until the crossing lands.
            if (pid == _fillId && state == EdgeState.Available) return EdgeState.Locked;
            return state;
        }

        private static IEnumerable<string> ParentsOf(IResearchNode d)
        {
            // Nodes without parents hang off the virtual root.
            return d.Parents.Length != 0 ? d.Parents : new[] { RootParent };
        }

        private void StyleNode(NodeView nv, bool force)
        {
            // Drawn state can differ from the real one: the node being bought shows affordable
            // until its crossing lands, and held nodes show locked.
            var state = StateOf(nv.def);
            if (state == NodeState.Owned && nv.def.Id == _fillId) state = NodeState.Affordable;
            else if (state != NodeState.Owned && _heldLocked.Contains(nv.def.Id)) state = NodeState.Locked;
            // Hover changes pass force so the glyph's hover stroke redraws even when the state is
            // unchanged.
            if (!force && state == nv.state) return;
            nv.state = state;

            var tint = nv.glyph.Tint;
            // The glyph draws its own shape from state and hover; the name and value colours
            // follow below.
            nv.glyph.Set(state, nv.hover);

            Color nameColour;
            switch (state)
            {
                case NodeState.Owned: nameColour = MetaUi.TextTone(tint); break;
                case NodeState.Affordable: nameColour = Ink; break;
                case NodeState.Unaffordable: nameColour = Pa(Ink, 0.7f); break;
                default: nameColour = Pa(Ink, 0.4f); break;
            }
            nv.name.style.color = nameColour;

            if (nv.value != null)
            {
                Color valueColour;
                switch (state)
                {
                    case NodeState.Unaffordable: valueColour = Pa(tint, 0.7f); break;
                    case NodeState.Locked: valueColour = Pa(tint, 0.4f); break;
                    case NodeState.Owned: valueColour = DarkInk; break;
                    default: valueColour = MetaUi.Light(tint); break;
                }
                nv.value.style.color = valueColour;
            }
        }

        /// <summary>
        /// Fills the card from the node's arm colours and current state; does nothing for a node
        /// not placed in any arm.
        /// </summary>
        private void FillCard(IResearchNode d)
        {
            var arm = d == null ? null : ArmOf(d);
            if (d == null || arm == null || _card == null) return;

            var state = StateOf(d);
            var colour = arm.colour;
            var ink = arm.textColour;

            _cardFrame.StrokeColor = ink;
            _cardFrame.TintColor = A(colour, 0.16f);
            _tipRule1.style.backgroundColor = A(ink, 0.28f);
            _tipRule2.style.backgroundColor = A(ink, 0.28f);

            _tipKind.text = _tree.KindWord(arm.shape);
            _tipKind.style.color = ink;
            // Pads the kind word by 3 px per character after the first: a six-letter word gets 15
            // px.
            _tipKind.style.paddingRight = Mathf.Max(0, _tipKind.text.Length - 1) * 3f;
            _tipName.text = d.Name;

            // Tier follows the column: column 0 is tier I, column 1 tier II, column 2 and beyond
            // tier III.
            int tier = Mathf.Clamp(d.Col + 1, 1, 3);
            _tipTier.text = TierName(tier);
            _tipTier.style.color = ModTreeScreen.TierColour(tier);
            _tipApplies.text = _tree.AppliesText(arm.name);

            string priceText;
            Color priceColour;
            Price(d, state, out priceText, out priceColour);
            _tipPrice.text = priceText;
            _tipPrice.style.color = priceColour;

            _tipDesc.text = string.IsNullOrEmpty(d.Desc)
                ? Loc.T("station.mods.tip_no_effect", "No effect text")
                : GraveyardOrbit.StatCopy.NoWidow(d.Desc);

            string line;
            Color lineColour;
            switch (state)
            {
                case NodeState.Owned:
                    line = _tree.OwnedLine;
                    lineColour = Green;
                    break;
                case NodeState.Affordable:
                    line = PadNav.Active
                        ? Loc.F("station.mods.tip_hold_pad", "Hold {button} to research",
                            ("button", PadNav.Word("button_a")))
                        : Loc.T("station.mods.tip_hold_mouse", "Hold left click to research");
                    lineColour = Green;
                    break;
                case NodeState.Unaffordable:
                    line = Shortfall(d);
                    lineColour = Crimson;
                    break;
                default:
                    line = LockedLine(d);
                    lineColour = Muted;
                    break;
            }
            _tipState.text = line;
            _tipState.style.color = lineColour;

            // The key glyph and hold bar only appear on affordable nodes, with the pad button or
            // the left mouse button to match the input mode.
            var key = state == NodeState.Affordable ? PadNav.Glyph(PadNav.Active ? "button_a" : "kbm_mouse_left") : null;
            _tipKey.style.display = key != null ? DisplayStyle.Flex : DisplayStyle.None;
            if (key != null) _tipKey.style.backgroundImage = new StyleBackground(key);

            _tipHoldTrack.style.display = state == NodeState.Affordable ? DisplayStyle.Flex : DisplayStyle.None;
            // Resets the bar only when no mouse or pad hold is under way, so a refresh mid-hold
            // does not blank the progress.
            if (_holdId == null && (!PadNav.Active || !(PadNav.HoldAProgress > 0f)))
                _tipHoldFill.style.width = 0;
        }

        /// <summary>
        /// Snaps the card small, tilted and transparent with zero-length transitions, then 16 ms
        /// later sets springy transitions and the target so the pop animates; the token drops a pop
        /// that a newer hide or show has replaced.
        /// </summary>
        private void PlayCardPop()
        {
            int token = ++_tipToken;
            var tip = _card;
            tip.style.transitionProperty = new List<StylePropertyName> { "scale", "rotate", "opacity" };
            tip.style.transitionDuration = new List<TimeValue> { new TimeValue(0f), new TimeValue(0f), new TimeValue(0f) };
            tip.style.scale = new Scale(new Vector3(0.9f, 0.9f, 1f));
            tip.style.rotate = new Rotate(new Angle(-4f, AngleUnit.Degree));
            tip.style.opacity = 0f;
            tip.schedule.Execute(() =>
            {
                if (token != _tipToken) return;
                tip.style.transitionDuration = new List<TimeValue>
                {
                    new TimeValue(0.2f, TimeUnit.Second),
                    new TimeValue(0.28f, TimeUnit.Second),
                    new TimeValue(0.12f, TimeUnit.Second),
                };
                tip.style.transitionTimingFunction = new List<EasingFunction>
                {
                    new EasingFunction(EasingMode.EaseOutBack),
                    new EasingFunction(EasingMode.EaseOutElastic),
                    new EasingFunction(EasingMode.EaseOut),
                };
                tip.style.scale = new Scale(Vector3.one);
                tip.style.rotate = new Rotate(new Angle(0f, AngleUnit.Degree));
                tip.style.opacity = 1f;
            }).StartingIn(16);
        }

        /// <summary>
        /// Owned shows OWNED, an empty price FREE; one currency shows glyph, amount and name,
        /// crimson when unaffordable; several are joined with three spaces as rich text, each
        /// amount crimson only where it is short.
        /// </summary>
        private static void Price(IResearchNode d, NodeState st, out string text, out Color colour)
        {
            if (st == NodeState.Owned)
            {
                text = Loc.T("station.mods.tip_owned", "OWNED");
                colour = Green;
                return;
            }
            if (d.Price.Count == 0)
            {
                text = Loc.T("station.mods.tip_free", "FREE");
                colour = Ink;
                return;
            }
            if (d.Price.Count == 1)
            {
                var kv = d.Price.First();
                text = ColourTokens.Glyph(kv.Key) + " " + kv.Value + " " +
                       (kv.Value == 1 ? ColourTokens.Name(kv.Key) : ColourTokens.NamePlural(kv.Key));
                colour = st == NodeState.Unaffordable ? Crimson : ColourTokens.Colour(kv.Key);
                return;
            }

            var sb = new StringBuilder();
            foreach (var kv in d.Price)
            {
                if (sb.Length > 0) sb.Append("   ");
                bool isShort = st == NodeState.Unaffordable && !ColourTokens.CanAfford(kv.Key, kv.Value);
                sb.Append(Tint(ColourTokens.Glyph(kv.Key) + " " + kv.Value, isShort ? Crimson : ColourTokens.Colour(kv.Key)));
            }
            text = sb.ToString();
            colour = Ink;
        }

        /// <summary>
        /// One line per currency where the balance falls short: a price of 5 against a balance of 3
        /// gives "Need 2 more" with the singular or plural name.
        /// </summary>
        private static string Shortfall(IResearchNode d)
        {
            var lines = new List<string>();
            foreach (var kv in d.Price)
            {
                int missing = kv.Value - ColourTokens.Balance(kv.Key);
                if (missing > 0)
                {
                    lines.Add(Loc.F("station.mods.tip_need_more", "Need {n} more {shards}",
                        ("n", missing),
                        ("shards", missing == 1 ? ColourTokens.Name(kv.Key) : ColourTokens.NamePlural(kv.Key))));
                }
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Names the first unowned parent that has a name; otherwise falls back to the tree's
        /// CanBuy reason, or an empty line.
        /// </summary>
        private string LockedLine(IResearchNode d)
        {
            string parent = d.Parents
                .Where(p => !_tree.IsOwned(p))
                .Select(p => _tree.Get(p)?.Name)
                .FirstOrDefault(n => !string.IsNullOrEmpty(n));
            if (parent != null)
                return Loc.F("graveoverhaul.research.ui.tip_locked", "Locked · research {parent} first",
                    ("parent", parent));

            string why;
            _tree.CanBuy(d.Id, out why);
            return why ?? "";
        }

        /// <summary>
        /// Wraps text in a rich-text colour tag using the colour's RGBA hex.
        /// </summary>
        private static string Tint(string text, Color c)
        {
            return "<color=#" + ColorUtility.ToHtmlStringRGBA(c) + ">" + text + "</color>";
        }

        /// <summary>
        /// Concatenates each wallet balance followed by a comma, as "3,0,12,", so any balance
        /// change alters the string the poll compares.
        /// </summary>
        private static string TokenSig()
        {
            var sb = new StringBuilder(24);
            foreach (var key in ColourTokens.Wallet) sb.Append(ColourTokens.Balance(key)).Append(',');
            return sb.ToString();
        }

        private static string TierName(int tier)
        {
            switch (tier)
            {
                case 2: return Loc.T("data.mods.tier_2", "TIER II");
                case 3: return Loc.T("data.mods.tier_3", "TIER III");
                default: return Loc.T("data.mods.tier_1", "TIER I");
            }
        }

        /// <summary>
        /// Radius grows 3 units per tier: 29, 32, then 35 from column 2 on.
        /// </summary>
        private static float NodeRadius(IResearchNode d)
        {
            return 26f + Mathf.Clamp(d.Col + 1, 1, 3) * 3f;
        }

        /// <summary>
        /// Any shape outside the three listed bursts as a square.
        /// </summary>
        private static Glyph BurstShapeOf(ResearchShape s)
        {
            switch (s)
            {
                case ResearchShape.Circle: return Glyph.Circle;
                case ResearchShape.Diamond: return Glyph.Diamond;
                case ResearchShape.Hex: return Glyph.Hex;
                default: return Glyph.Square;
            }
        }

        private Arm ArmOf(IResearchNode d)
        {
            Arm arm;
            if (d == null || !_armOf.TryGetValue(d.Id, out arm)) return null;
            return arm;
        }

        // Web coordinates (hub at the origin) to board coordinates.
        private static Vector2 B(Vector2 web)
        {
            // The hub sits at the board centre, so web (0, 0) becomes board (1000, 1000).
            return new Vector2(web.x + BoardHalf, web.y + BoardHalf);
        }

        private static Color A(Color c, float a)
        {
            return new Color(c.r, c.g, c.b, a);
        }

        // Alpha that reads the same in a linear colour space as in gamma.
        private static Color Pa(Color c, float a)
        {
            // In a linear colour space the alpha is raised to the power 2.2 so it reads as in
            // gamma: 0.4 becomes about 0.133.
            return A(c, QualitySettings.activeColorSpace == ColorSpace.Linear ? Mathf.Pow(Mathf.Clamp01(a), 2.2f) : a);
        }

        /// <summary>
        /// Starts a fresh closed path for the shape centred on c; s is the radius for circles,
        /// hexes and diamonds, while squares use 0.82 × s as half-side so their area stays close to
        /// the others.
        /// </summary>
        private static void ShapePath(Painter2D p, Vector2 c, ResearchShape sh, float s)
        {
            p.BeginPath();
            switch (sh)
            {
                case ResearchShape.Hex:
                    for (int i = 0; i < 6; i++)
                    {
                        // Vertices start at 30° and step by 60°, which puts a point straight up
                        // and straight down.
                        float ang = Mathf.PI / 6f + i * Mathf.PI / 3f;
                        var pt = c + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * s;
                        if (i == 0) p.MoveTo(pt);
                        else p.LineTo(pt);
                    }
                    break;
                case ResearchShape.Diamond:
                    p.MoveTo(c + new Vector2(0f, -s));
                    p.LineTo(c + new Vector2(s, 0f));
                    p.LineTo(c + new Vector2(0f, s));
                    p.LineTo(c + new Vector2(-s, 0f));
                    break;
                case ResearchShape.Square:
                    float h = s * 0.82f;
                    p.MoveTo(c + new Vector2(-h, -h));
                    p.LineTo(c + new Vector2(h, -h));
                    p.LineTo(c + new Vector2(h, h));
                    p.LineTo(c + new Vector2(-h, h));
                    break;
                default:
                    p.Arc(c, s, 0f, 360f);
                    break;
            }
            p.ClosePath();
        }

        // ---------- palette ----------

        private static readonly Color Panel = MetaUi.Hex(0x0E1626);
        /// <summary>
        /// Fixed colours: Panel2 fills unlocked unowned glyphs, WebBg is both the viewport
        /// background and the locked glyph fill, and Divider strokes the wedge boundaries.
        /// </summary>
        private static readonly Color Panel2 = MetaUi.Hex(0x0C1322);
        private static readonly Color Edge = MetaUi.Hex(0x22314F);
        private static readonly Color Divider = MetaUi.Hex(0x141C32);
        private static readonly Color Ink = MetaUi.Hex(0xDBE2F0);
        private static readonly Color Muted = MetaUi.Hex(0x7D8AAB);
        private static readonly Color Crimson = MetaUi.Hex(0xED1751);
        private static readonly Color Green = MetaUi.Hex(0x46C26E);
        private static readonly Color DarkInk = MetaUi.Hex(0x0B0F18);
        private static readonly Color TipFill = MetaUi.Hex(0x0A0D14);
        private static readonly Color WebBg = MetaUi.Hex(0x030304);
        private static readonly Color BoxFill = MetaUi.Hex(0x070A10);

        // ---------- types ----------

        private sealed class Arm
        {
            /// <summary>
            /// half is the wedge's half-angle in degrees and dir the unit vector along angle;
            /// colour tints the wedge and locked links, while textColour draws owned links, spokes,
            /// labels and glyph tint.
            /// </summary>
            public string name;
            public ResearchShape shape;
            public string icon;
            public float angle;
            public Vector2 dir;
            public float half;
            public Color colour;
            public Color textColour;
            public List<IResearchNode> defs;
        }

        private sealed class NodeView
        {
            /// <summary>
            /// state is nullable so the first StyleNode always applies, since null never equals a
            /// real state.
            /// </summary>
            public IResearchNode def;
            public VisualElement el;
            public ResearchGlyph glyph;
            public Label name;
            public Label value;
            public bool hover;
            public NodeState? state;
        }

        // The Mods tree's own node icons, reached by reflection because they are private to it.
        private static class GameIcons
        {
            /// <summary>
            /// Resolves the icon methods once; after any failure every call returns null or does
            /// nothing and the warning is logged only once.
            /// </summary>
            private static bool _init;
            private static bool _failed;
            private static MethodInfo _get;
            private static MethodInfo _stroke;
            /// <summary>
            /// Null results are cached too, so a missing icon name is not looked up again.
            /// </summary>
            private static readonly Dictionary<string, object> Cache = new Dictionary<string, object>();

            private static bool Ready()
            {
                if (!_init)
                {
                    _init = true;
                    try
                    {
                        // HarmonyLib lookups by name of the nested type and its two static
                        // methods.
                        var type = AccessTools.Inner(typeof(ModTreeScreen), "SvgIcon");
                        _get = type == null ? null : AccessTools.Method(type, "Get", new[] { typeof(string) });
                        _stroke = type == null ? null : AccessTools.Method(type, "Stroke");
                        if (_get == null || _stroke == null) Fail("ModTreeScreen.SvgIcon.Get/Stroke not found");
                    }
                    catch (Exception e)
                    {
                        Fail(e.Message);
                    }
                }
                return !_failed;
            }

            /// <summary>
            /// Returns null for a null name or when the methods could not be found; a throwing
            /// lookup marks the whole helper failed.
            /// </summary>
            public static object Get(string name)
            {
                if (name == null || !Ready()) return null;
                object icon;
                if (Cache.TryGetValue(name, out icon)) return icon;
                try
                {
                    icon = _get.Invoke(null, new object[] { name });
                }
                catch (Exception e)
                {
                    Fail((e.InnerException ?? e).Message);
                    icon = null;
                }
                Cache[name] = icon;
                return icon;
            }

            /// <summary>
            /// Skipped once anything has failed, so a single broken icon stops icon drawing
            /// everywhere.
            /// </summary>
            public static void Stroke(Painter2D p, object icon, Vector2 origin, float scale)
            {
                if (icon == null || _failed) return;
                try
                {
                    _stroke.Invoke(null, new object[] { p, icon, origin, scale });
                }
                catch (Exception e)
                {
                    Fail((e.InnerException ?? e).Message);
                }
            }

            private static void Fail(string why)
            {
                if (_failed) return;
                _failed = true;
                Plugin.Log.LogWarning("Research panel: the Mods tree's node icons aren't reachable (" + why + "); nodes show their value instead.");
            }
        }

        /// <summary>
        /// Paints one node's shape, its fill animation and optional icon from state, hover and
        /// FillK, repainting only when these change.
        /// </summary>
        private sealed class ResearchGlyph : VisualElement
        {
            private readonly float _radius;
            private readonly ResearchShape _shape;
            private readonly object _icon;
            private readonly string _log;
            private bool _hover;
            /// <summary>
            /// Starts locked until the first Set.
            /// </summary>
            private NodeState _state = NodeState.Locked;
            /// <summary>
            /// 1 means fully filled; LandSweep resets it to 0 and TickFx raises it back.
            /// </summary>
            private float _fillK = 1f;

            public Color Tint { get; }

            public bool HasIcon => _icon != null;

            public float FillK
            {
                get { return _fillK; }
                set
                {
                    // Clamped to 0 to 1, and only real changes trigger a repaint.
                    value = Mathf.Clamp01(value);
                    if (Mathf.Approximately(value, _fillK)) return;
                    _fillK = value;
                    MarkDirtyRepaint();
                }
            }

            public ResearchGlyph(float radius, ResearchShape shape, string icon, Color tint, string log)
            {
                _log = log;
                _radius = radius;
                _shape = shape;
                // Null when icons are unreachable, which makes HasIcon false and shows the value
                // text instead.
                _icon = GameIcons.Get(icon);
                Tint = tint;
                pickingMode = PickingMode.Position;
                generateVisualContent += Draw;
            }

            public void Set(NodeState st, bool hover)
            {
                if (st == _state && hover == _hover) return;
                _state = st;
                _hover = hover;
                MarkDirtyRepaint();
            }

            /// <summary>
            /// Hit testing uses a circle of radius + 4 around the centre, so the square box's
            /// corners do not trigger hover or holds.
            /// </summary>
            public override bool ContainsPoint(Vector2 localPoint)
            {
                return (localPoint - contentRect.center).sqrMagnitude <= (_radius + 4f) * (_radius + 4f);
            }

            private void Draw(MeshGenerationContext ctx)
            {
                SafeExec.Run(_log, () =>
                {
                    var rect = contentRect;
                    if (rect.width < 4f) return;
                    var p = ctx.painter2D;
                    var centre = rect.center;
                    var tint = Tint;
                    bool owned = _state == NodeState.Owned;
                    // Filling means owned but not yet fully grown in; the base then keeps the
                    // unowned fill under the growing shape.
                    bool filling = owned && _fillK < 1f;

                    p.fillColor = owned && !filling ? tint : _state == NodeState.Locked ? ResearchPanel.WebBg : ResearchPanel.Panel2;
                    ResearchPanel.ShapePath(p, centre, _shape, _radius);
                    p.Fill(FillRule.NonZero);

                    // The overlay shape grows with k = FillK − 1 via 1 + 2.2k³ + 1.2k²: 0 at FillK
                    // 0, about 0.64 at 0.2, 1.025 at 0.5, then settles to 1; the cap of 1.08
                    // limits the overshoot, and the colour lerps from white to the tint.
                    if (filling && _fillK > 0.01f)
                    {
                        float k = _fillK - 1f;
                        float grow = 1f + 2.2f * k * k * k + 1.2f * k * k;
                        p.fillColor = Color.Lerp(Color.white, tint, _fillK);
                        ResearchPanel.ShapePath(p, centre, _shape, _radius * Mathf.Clamp(grow, 0f, 1.08f));
                        p.Fill(FillRule.NonZero);
                    }

                    // Stroke strength by state: full tint when owned, lightened when affordable,
                    // 60% when unaffordable, 30% when locked; hover pushes it 60% toward white and
                    // thickens it.
                    var stroke = owned ? tint
                        : _state == NodeState.Affordable ? MetaUi.Light(tint)
                        : _state == NodeState.Unaffordable ? ResearchPanel.Pa(tint, 0.6f)
                        : ResearchPanel.Pa(tint, 0.3f);
                    if (_hover) stroke = Color.Lerp(stroke, Color.white, 0.6f);
                    p.lineWidth = 2.5f + (_hover ? 0.8f : 0f);
                    p.strokeColor = stroke;
                    p.lineJoin = LineJoin.Miter;
                    p.lineCap = LineCap.Butt;
                    ResearchPanel.ShapePath(p, centre, _shape, _radius);
                    p.Stroke();

                    if (_icon != null)
                    {
                        p.lineWidth = 2.2f;
                        // On an owned glyph the icon turns dark to contrast with the tint fill,
                        // except in the first half of the fill, when the fill is still mostly
                        // white.
                        p.strokeColor = !owned
                            ? (_state == NodeState.Affordable ? MetaUi.Light(tint)
                                : _state == NodeState.Unaffordable ? ResearchPanel.Pa(tint, 0.7f)
                                : ResearchPanel.Pa(tint, 0.35f))
                            : (filling && _fillK < 0.5f ? MetaUi.Light(tint) : ResearchPanel.DarkInk);
                        p.lineJoin = LineJoin.Round;
                        p.lineCap = LineCap.Round;
                        // The icon's origin sits 15 px up and left of the centre, drawn at scale
                        // 1.25.
                        GameIcons.Stroke(p, _icon, centre - new Vector2(30f, 30f) * 0.5f, 1.25f);
                    }
                });
            }
        }

        // The coloured wedge behind each arm, the dividers between arms and the hub disc.
        private sealed class RegionLayer : VisualElement
        {
            /// <summary>
            /// The wedge gradient has four rings at 12%, 38%, 80% and 100% of the wedge radius,
            /// with alpha 0, 0.12, 0.035 and 0, each ring split into 24 segments.
            /// </summary>
            private const int Segs = 24;
            private static readonly float[] StopR = { 0.12f, 0.38f, 0.8f, 1f };
            private static readonly float[] StopA = { 0f, 0.12f, 0.035f, 0f };
            private readonly ResearchPanel _p;

            public RegionLayer(ResearchPanel p)
            {
                _p = p;
                pickingMode = PickingMode.Ignore;
                style.position = Position.Absolute;
                style.left = 0;
                style.top = 0;
                style.width = ResearchPanel.BoardSize;
                style.height = ResearchPanel.BoardSize;
                generateVisualContent += Draw;
            }

            /// <summary>
            /// Builds each wedge as a mesh of 4 × 25 = 100 vertices and 3 × 24 × 6 = 432 indices,
            /// two triangles per cell, so the alpha fades smoothly between rings; dividers and the
            /// hub disc are painted on top.
            /// </summary>
            private void Draw(MeshGenerationContext ctx)
            {
                SafeExec.Run(_p.L("region draw"), () =>
                {
                    var centre = new Vector2(ResearchPanel.BoardHalf, ResearchPanel.BoardHalf);
                    float outer = _p._wedgeR;
                    var dividers = new List<float>();

                    foreach (var arm in _p._arms)
                    {
                        float from = (arm.angle - arm.half) * Mathf.Deg2Rad;
                        float to = (arm.angle + arm.half) * Mathf.Deg2Rad;
                        int stops = StopR.Length;
                        var mesh = ctx.Allocate(stops * (Segs + 1), (stops - 1) * Segs * 6);

                        for (int s = 0; s < stops; s++)
                        {
                            for (int i = 0; i <= Segs; i++)
                            {
                                float ang = Mathf.Lerp(from, to, i / (float)Segs);
                                var pt = centre + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * (StopR[s] * outer);
                                mesh.SetNextVertex(new Vertex
                                {
                                    position = new Vector3(pt.x, pt.y, Vertex.nearZ),
                                    tint = ResearchPanel.Pa(arm.colour, StopA[s]),
                                });
                            }
                        }

                        for (int s = 0; s < stops - 1; s++)
                        {
                            for (int i = 0; i < Segs; i++)
                            {
                                ushort a = (ushort)(s * (Segs + 1) + i);
                                ushort b = (ushort)(a + 1);
                                ushort c = (ushort)((s + 1) * (Segs + 1) + i);
                                ushort d = (ushort)(c + 1);
                                mesh.SetNextIndex(a);
                                mesh.SetNextIndex(d);
                                mesh.SetNextIndex(b);
                                mesh.SetNextIndex(a);
                                mesh.SetNextIndex(c);
                                mesh.SetNextIndex(d);
                            }
                        }

                        // Neighbouring arms share a boundary, so each angle is added once: four
                        // arms yield eight candidates but only 45°, 135°, 225° and 315°.
                        AddDivider(dividers, arm.angle - arm.half);
                        AddDivider(dividers, arm.angle + arm.half);
                    }

                    var p = ctx.painter2D;
                    p.lineCap = LineCap.Butt;
                    p.lineWidth = 1.5f;
                    p.strokeColor = ResearchPanel.Divider;
                    foreach (float deg in dividers)
                    {
                        float rad = deg * Mathf.Deg2Rad;
                        var dir = new Vector2(Mathf.Cos(rad), Mathf.Sin(rad));
                        p.BeginPath();
                        // Dividers start 150 units out, leaving the hub area clear.
                        p.MoveTo(centre + dir * 150f);
                        p.LineTo(centre + dir * outer);
                        p.Stroke();
                    }

                    p.fillColor = ResearchPanel.Panel;
                    p.BeginPath();
                    p.Arc(centre, ResearchPanel.HubR, 0f, 360f);
                    p.ClosePath();
                    p.Fill(FillRule.NonZero);

                    p.lineWidth = 2f;
                    p.strokeColor = ResearchPanel.Pa(ResearchPanel.Ink, 0.4f);
                    p.BeginPath();
                    p.Arc(centre, ResearchPanel.HubR, 0f, 360f);
                    p.ClosePath();
                    p.Stroke();
                });
            }

            private static void AddDivider(List<float> list, float deg)
            {
                // Wraps the angle into 0 to 360 and skips it when one within 0.5° is already
                // listed.
                float d = Mathf.Repeat(deg, 360f);
                if (!list.Any(x => Mathf.Abs(Mathf.DeltaAngle(x, d)) < 0.5f)) list.Add(d);
            }
        }

        // Parent-to-child links, drawn locked first so owned links sit on top, then the hub spokes.
        private sealed class LinkLayer : VisualElement
        {
            private readonly ResearchPanel _p;

            public LinkLayer(ResearchPanel p)
            {
                _p = p;
                pickingMode = PickingMode.Ignore;
                style.position = Position.Absolute;
                style.left = 0;
                style.top = 0;
                style.width = ResearchPanel.BoardSize;
                style.height = ResearchPanel.BoardSize;
                generateVisualContent += Draw;
            }

            /// <summary>
            /// Visits every link in three passes and draws each only in the pass matching its drawn
            /// state, so available links cover locked ones and owned links cover both; links from
            /// parents with no position are skipped, and the spokes go on last.
            /// </summary>
            private void Draw(MeshGenerationContext ctx)
            {
                SafeExec.Run(_p.L("link draw"), () =>
                {
                    var p = ctx.painter2D;
                    p.lineCap = LineCap.Butt;
                    p.lineJoin = LineJoin.Round;

                    foreach (var pass in new[] { EdgeState.Locked, EdgeState.Available, EdgeState.Owned })
                    {
                        foreach (var arm in _p._arms)
                        {
                            foreach (var def in arm.defs)
                            {
                                var to = ResearchPanel.B(_p._web[def.Id]);
                                foreach (var parent in ResearchPanel.ParentsOf(def))
                                {
                                    Vector2 from;
                                    if (parent == ResearchPanel.RootParent)
                                    {
                                        from = ResearchPanel.B(arm.dir * ResearchPanel.SpokeR);
                                    }
                                    else
                                    {
                                        Vector2 web;
                                        if (!_p._web.TryGetValue(parent, out web)) continue;
                                        from = ResearchPanel.B(web);
                                    }
                                    // Uses the drawn state, so links touching a node being bought
                                    // keep their old look until the crossing lands.
                                    if (_p.Look(parent, def) != pass) continue;

                                    switch (pass)
                                    {
                                        case EdgeState.Owned:
                                            p.lineWidth = 3.5f;
                                            p.strokeColor = arm.textColour;
                                            break;
                                        case EdgeState.Available:
                                            p.lineWidth = 2.5f;
                                            p.strokeColor = ResearchPanel.Pa(arm.textColour, 0.55f);
                                            break;
                                        default:
                                            p.lineWidth = 2f;
                                            p.strokeColor = ResearchPanel.Pa(arm.colour, 0.28f);
                                            break;
                                    }
                                    p.BeginPath();
                                    p.MoveTo(from);
                                    p.LineTo(to);
                                    p.Stroke();
                                }
                            }
                        }
                    }

                    p.lineWidth = 4f;
                    foreach (var arm in _p._arms)
                    {
                        p.strokeColor = arm.textColour;
                        p.BeginPath();
                        p.MoveTo(ResearchPanel.B(arm.dir * ResearchPanel.HubR));
                        p.LineTo(ResearchPanel.B(arm.dir * ResearchPanel.SpokeR));
                        p.Stroke();
                    }
                });
            }
        }

        // The crossing that runs along a bought node's links.
        private sealed class FxLayer : VisualElement
        {
            private readonly ResearchPanel _p;

            public FxLayer(ResearchPanel p)
            {
                _p = p;
                pickingMode = PickingMode.Ignore;
                style.position = Position.Absolute;
                style.left = 0;
                style.top = 0;
                style.width = ResearchPanel.BoardSize;
                style.height = ResearchPanel.BoardSize;
                generateVisualContent += Draw;
            }

            /// <summary>
            /// Draws nothing unless a crossing is pending; otherwise each edge gets a solid line up
            /// to its head plus a white streak trailing behind the head.
            /// </summary>
            private void Draw(MeshGenerationContext ctx)
            {
                SafeExec.Run(_p.L("fx draw"), () =>
                {
                    if (_p._fillId == null) return;
                    var p = ctx.painter2D;
                    float t = Mathf.Clamp01((ResearchPanel.Now - _p._fillT0) / ResearchPanel.SweepDur);
                    // Smoothstep easing, so the head starts and ends slowly; at t = 0.5 it is
                    // exactly halfway.
                    t = t * t * (3f - 2f * t);

                    foreach (var edge in _p._sweepEdges)
                    {
                        var head = Vector2.Lerp(edge.from, edge.to, t);
                        p.lineCap = LineCap.Butt;
                        p.lineWidth = 3.5f;
                        p.strokeColor = edge.colour;
                        p.BeginPath();
                        p.MoveTo(edge.from);
                        p.LineTo(head);
                        p.Stroke();

                        float length = (edge.to - edge.from).magnitude;
                        if (length < 1f) continue;
                        // The streak is at most 22 units and never longer than the distance
                        // already covered, so it never reaches back past the edge's start.
                        var tail = head - (edge.to - edge.from) / length * Mathf.Min(22f, length * t);
                        p.lineCap = LineCap.Round;
                        p.lineWidth = 5.5f;
                        p.strokeColor = ResearchPanel.Pa(Color.white, 0.85f);
                        p.BeginPath();
                        p.MoveTo(tail);
                        p.LineTo(head);
                        p.Stroke();
                    }
                });
            }
        }

        /// <summary>
        /// A small fixed-colour shape for the legend; hexes are drawn at 10.5 rather than 10 so
        /// they read the same size as the others.
        /// </summary>
        private sealed class LegendShape : VisualElement
        {
            public ResearchShape Kind;
            public string Log;

            public LegendShape()
            {
                pickingMode = PickingMode.Ignore;
                generateVisualContent += Draw;
            }

            private void Draw(MeshGenerationContext ctx)
            {
                SafeExec.Run(Log ?? "Research panel legend draw", () =>
                {
                    var rect = contentRect;
                    var p = ctx.painter2D;
                    float size = Kind == ResearchShape.Hex ? 10.5f : 10f;
                    p.fillColor = MetaUi.Hex(0x101A2E);
                    ResearchPanel.ShapePath(p, rect.center, Kind, size);
                    p.Fill(FillRule.NonZero);
                    p.strokeColor = MetaUi.Hex(0xAEB8CF);
                    p.lineWidth = 1.8f;
                    ResearchPanel.ShapePath(p, rect.center, Kind, size);
                    p.Stroke();
                });
            }
        }
    }
}
