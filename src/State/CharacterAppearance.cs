/*
 * Holds a character's look as mutable style keys, hex color strings and one ColorTriple per
 * recolorable item. Clone copies every setting into a new object, rebuilding each ColorTriple from
 * its three regions, so the copy and the original can be edited separately. Default hands out a
 * fresh instance on each access.
 */
using System;

namespace WelneLia.Core.State
{
    /// <summary>
    /// Character appearance. Each customizable item carries up to three
    /// independently recolorable regions (RegionA/B/C).
    /// </summary>
    public class CharacterAppearance
    {
        /// <summary>
        /// Defaults apply to any instance built with new(); the hex colors are six digits with no
        /// leading '#'.
        /// </summary>
        public string  BodyType     { get; set; } = "TypeA";
        public string  FaceShape    { get; set; } = "Face1";
        public string  SkinToneHex  { get; set; } = "E0AC85";

        public string  HairStyle    { get; set; } = "Short1";
        public string  HairColorHex { get; set; } = "302218";

        public string  TopKey       { get; set; } = "Top1";
        /// <summary>
        /// Each recolorable item pairs a key with its own ColorTriple property, and Clone must copy
        /// both halves of every pair.
        /// </summary>
        public ColorTriple TopColors    { get; set; } = ColorTriple.Single("FFFFFF");

        public string  BottomKey    { get; set; } = "Bottom1";
        public ColorTriple BottomColors { get; set; } = ColorTriple.Single("2B2B36");

        /// <summary>One-piece body outfit. Null = none.</summary>
        public string  OutfitKey    { get; set; }
        /// <summary>
        /// OutfitColors holds a value even while OutfitKey is null.
        /// </summary>
        public ColorTriple OutfitColors { get; set; } = ColorTriple.Single("FFFFFF");

        public string  ShoesKey     { get; set; } = "Shoes2";
        public ColorTriple ShoesColors  { get; set; } = ColorTriple.Single("FFFFFF");

        /// <summary>Head gear. Null = none.</summary>
        public string  HatKey       { get; set; }
        public ColorTriple HatColors    { get; set; } = ColorTriple.Single("FFFFFF");

        /// <summary>
        /// Unlike the other items, the scarf is switched on by a bool rather than picked by key.
        /// </summary>
        public bool    ScarfEquipped { get; set; }
        public ColorTriple ScarfColors  { get; set; } = ColorTriple.Single("FFFFFF");

        /// <summary>
        /// Glasses have no color property, so Clone copies only this key.
        /// </summary>
        public string  GlassesKey   { get; set; }

        /// <summary>
        /// Strings are copied by reference, which is harmless because they are immutable; each
        /// ColorTriple is rebuilt so region edits on the clone never reach the original. A property
        /// left out of this list comes back as its default.
        /// </summary>
        public CharacterAppearance Clone() => new()
        {
            BodyType               = BodyType,
            FaceShape              = FaceShape,
            SkinToneHex            = SkinToneHex,
            HairStyle              = HairStyle,
            HairColorHex           = HairColorHex,
            TopKey                 = TopKey,
            TopColors              = new ColorTriple { RegionA = TopColors.RegionA, RegionB = TopColors.RegionB, RegionC = TopColors.RegionC },
            BottomKey              = BottomKey,
            BottomColors           = new ColorTriple { RegionA = BottomColors.RegionA, RegionB = BottomColors.RegionB, RegionC = BottomColors.RegionC },
            OutfitKey              = OutfitKey,
            OutfitColors           = new ColorTriple { RegionA = OutfitColors.RegionA, RegionB = OutfitColors.RegionB, RegionC = OutfitColors.RegionC },
            ShoesKey               = ShoesKey,
            ShoesColors            = new ColorTriple { RegionA = ShoesColors.RegionA, RegionB = ShoesColors.RegionB, RegionC = ShoesColors.RegionC },
            HatKey                 = HatKey,
            HatColors              = new ColorTriple { RegionA = HatColors.RegionA, RegionB = HatColors.RegionB, RegionC = HatColors.RegionC },
            GlassesKey             = GlassesKey,
            ScarfEquipped          = ScarfEquipped,
            ScarfColors            = new ColorTriple { RegionA = ScarfColors.RegionA, RegionB = ScarfColors.RegionB, RegionC = ScarfColors.RegionC },
        };

        /// <summary>
        /// Being a getter, this builds a new object each time, so changing one result never alters
        /// another.
        /// </summary>
        public static CharacterAppearance Default => new();
    }
}
