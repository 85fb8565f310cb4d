// Stand-in for the game's drone bay: a header row with its message line, and one identity box a
// drone, with the repair price for a knocked-out drone. Plain game logic over the element tree.
using UnityEngine.UIElements;

namespace GraveyardOrbit.UI
{
    public class DroneBayScreen
    {
        private VisualElement _root;
        private Label _msg;
        private VisualElement _list;

        /// <summary>True while a drone's name is being typed.</summary>
        public bool IsTyping { get; set; }

        public bool IsOpen => _root?.panel != null && _root.style.display.value != DisplayStyle.None;

        public void BindInto(VisualElement host)
        {
            _root?.RemoveFromHierarchy();
            _root = new VisualElement { name = "drone-bay" };
            var header = new VisualElement { name = "bay-header" };
            header.Add(new Label(Loc.T("station.bay.title", "DRONE BAY")));
            _msg = new Label("");
            header.Add(_msg);
            _root.Add(header);
            _list = new VisualElement { name = "bay-list" };
            _root.Add(_list);
            host.Add(_root);
            Refresh();
        }

        public void Hide()
        {
            if (_root != null) _root.style.display = DisplayStyle.None;
        }

        /// <summary>Draws the live game's drones afresh.</summary>
        public void Refresh()
        {
            if (_list == null) return;
            _list.Clear();
            if (GameState.I == null) return;
            foreach (DroneData d in GameState.I.Drones) _list.Add(BuildIdentity(d));
        }

        private VisualElement BuildIdentity(DroneData d)
        {
            var box = new VisualElement();
            box.Add(new Label(d.Name + " · " + DroneCatalog.RoleName(d.Role)));
            if (d.KnockedOut)
                box.Add(new Label(Loc.F("station.bay.repair", "REPAIR · ${price}",
                    ("price", DroneEconomy.RepairPrice().Money))));
            return box;
        }
    }
}
