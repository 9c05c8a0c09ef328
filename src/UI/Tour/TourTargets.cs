/*
 * Groups, per tour, the screen areas a tour can point at as replaceable delegates, so each
 * rectangle is computed only when read and reflects the current layout. Every delegate starts as a
 * lambda returning null, and screens assign their own; callers must handle a null rectangle.
 */
using System;

namespace WelneLia.Core.UI.Tour
{
    /// <summary>
    /// Screen rectangles the tours point to, resolved lazily when asked for.
    /// Each resolver returns null by default.
    /// </summary>
    public sealed class HomeTourTargets
    {
        /// <summary>
        /// Public mutable fields, so any code holding the instance can swap a resolver at any time.
        /// </summary>
        public Func<Microsoft.Xna.Framework.Rectangle?> Needs = () => null;
        public Func<Microsoft.Xna.Framework.Rectangle?> Zoom = () => null;
        public Func<Microsoft.Xna.Framework.Rectangle?> Fridge = () => null;
        public Func<Microsoft.Xna.Framework.Rectangle?> Bed = () => null;
        public Func<Microsoft.Xna.Framework.Rectangle?> Phone = () => null;
        public Func<Microsoft.Xna.Framework.Rectangle?> Journal = () => null;
        public Func<Microsoft.Xna.Framework.Rectangle?> Build = () => null;
        public Func<Microsoft.Xna.Framework.Rectangle?> Xp = () => null;
        public Func<Microsoft.Xna.Framework.Rectangle?> Dock = () => null;
        public Func<Microsoft.Xna.Framework.Rectangle?> Close = () => null;
        public Func<Microsoft.Xna.Framework.Rectangle?> Town = () => null;
    }

    /// <summary>
    /// Targets for the build tour, with the same null-returning defaults.
    /// </summary>
    public sealed class BuildTourTargets
    {
        public Func<Microsoft.Xna.Framework.Rectangle?> Tray = () => null;
        public Func<Microsoft.Xna.Framework.Rectangle?> Tabs = () => null;
        public Func<Microsoft.Xna.Framework.Rectangle?> Undo = () => null;
        public Func<Microsoft.Xna.Framework.Rectangle?> Help = () => null;
    }

    /// <summary>
    /// Targets for the town tour; Zoom, Phone and Close share names with the home tour but are
    /// separate delegates.
    /// </summary>
    public sealed class TownTourTargets
    {
        public Func<Microsoft.Xna.Framework.Rectangle?> Zoom = () => null;
        public Func<Microsoft.Xna.Framework.Rectangle?> Follow = () => null;
        public Func<Microsoft.Xna.Framework.Rectangle?> Phone = () => null;
        public Func<Microsoft.Xna.Framework.Rectangle?> Home = () => null;
        public Func<Microsoft.Xna.Framework.Rectangle?> Close = () => null;
    }
}
