using System;
using System.Collections.Generic;
using GraveyardOrbit;
using GraveyardOrbit.UI;
using UnityEngine;

namespace GraveOverhaul
{
    /// <summary>
    /// The shape a node is drawn in. The legend lists the shapes in this order.
    /// </summary>
    internal enum ResearchShape
    {
        Circle,
        Square,
        Diamond,
        Hex,
    }

    /// <summary>
    /// What ResearchPanel reads of a node: Col is its distance from the hub (and its tier), Row its
    /// sideways offset, Parents the ids that must be owned first.
    /// </summary>
    public interface IResearchNode
    {
        string Id { get; }
        string Name { get; }
        string Desc { get; }
        int Col { get; }
        int Row { get; }
        string[] Parents { get; }
        Dictionary<string, int> Price { get; }
    }

    /// <summary>
    /// One branch of a research tree, drawn as an arm out of the hub.
    /// </summary>
    internal sealed class ResearchArm
    {
        public ResearchArm(string name, Color colour, Color text, ResearchShape shape, string icon,
            IReadOnlyList<IResearchNode> nodes)
        {
            Name = name;
            Colour = colour;
            Text = text;
            Shape = shape;
            Icon = icon;
            Nodes = nodes;
        }

        public string Name { get; }
        public Color Colour { get; }
        public Color Text { get; }
        public ResearchShape Shape { get; }
        public string Icon { get; }
        public IReadOnlyList<IResearchNode> Nodes { get; }
    }

    /// <summary>
    /// A research tree that ResearchPanel draws: its arms, its texts, and the owned state and
    /// purchases behind them.
    /// </summary>
    internal abstract class ResearchTree
    {
        public abstract string ModalName { get; }
        public abstract string LogName { get; }
        public abstract string HubTop { get; }
        public abstract string OwnedLine { get; }
        public abstract string RespecTitle { get; }

        public abstract IEnumerable<ResearchArm> Arms();
        public abstract IResearchNode Get(string id);
        public abstract string ValueText(IResearchNode node);
        public abstract string KindWord(ResearchShape shape);
        public abstract string LegendText(ResearchShape shape);
        public abstract string AppliesText(string armName);
        public abstract string RespecBody(string refund);
        public abstract bool IsOwned(string id);
        public abstract bool CanBuy(string id, out string reason);
        public abstract bool Buy(string id);
        public abstract bool CanRespec(GameState gs);
        public abstract Dictionary<string, int> PreviewRefund(GameState gs);
        public abstract void Respec(GameState gs);
        public abstract void Subscribe(Action handler);
        public abstract void Unsubscribe(Action handler);

        /// <summary>An arm's text colour, in the same tone the panel gives owned node names.</summary>
        protected static Color TextTone(Color colour)
        {
            return MetaUi.TextTone(colour);
        }
    }
}
