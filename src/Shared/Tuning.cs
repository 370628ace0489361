using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using BridaVan.Configuration;

namespace BridaVan.Shared
{
    /// <summary>
    /// <para>How what an automation sends the model is prepared.</para>
    /// <para>Settings:</para>
    /// <para>- Image: how big images sent to the model are; see ImageConfig.</para>
    /// <para>- Context: what past automation steps are shown; see ContextConfig.</para>
    /// </summary>
    public sealed record TuningConfig : IBridaVanConfig
    {
        /// <summary>How the images sent to the model are sized.</summary>
        public ImageConfig Image { get; init; } = new();

        /// <summary>How much of a run's earlier steps is shown back to the model.</summary>
        public ContextConfig Context { get; init; } = new();
    }

    /// <summary>
    /// Image sizing for screenshots sent to the model. MaxEdge caps the longer side: with a cap of
    /// 1280, a 2560 by 1440 screenshot is meant to arrive at about 1280 by 720. NativeScreenshot
    /// asks for the image at its native size instead, and the coordinate grid sets the space that
    /// reported clicks are read in.
    /// </summary>
    public sealed record ImageConfig : IBridaVanConfig
    {
        /// <summary>The longest edge, in pixels, of an image sent to the model; unset leaves the built-in value.</summary>
        [Description("The longest image edge, in pixels, sent to the model.")]
        [Range(1, int.MaxValue, ErrorMessage = "must be a whole number of at least 1")]
        public int? MaxEdge { get; init; }

        /// <summary>Send screenshots at their native size rather than reduced.</summary>
        [Description("Send screenshots at their native size.")]
        public bool NativeScreenshot { get; init; }

        /// <summary>The grid the model reports click coordinates in.</summary>
        [Description("The grid the model reports click coordinates in.")]
        public CoordinateGrid CoordinateSystem { get; init; }
    }
}
