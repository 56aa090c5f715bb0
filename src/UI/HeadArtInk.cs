namespace SharePermissions.UI;

using System;
using System.Collections.Generic;

// Ink-row metrics for head art sprites, used to seat and scale them on the
// heads. Rows are measured from the opaque ink of each sprite.
internal static class HeadArtInk
{
    // Every head sprite is 384 rows tall.
    internal const int TopperRows = 384;

    // Topper ink rows (0 = top row), name-keyed.
    internal static readonly IReadOnlyDictionary<string, int> TopperInkRows =
        new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["halo"] = 318, ["horns"] = 307, ["captain"] = 292, ["headset"] = 292, ["tophat"] = 339,
            ["propeller"] = 311, ["mohawk"] = 307, ["antenna"] = 329, ["cat"] = 293, ["partyhat"] = 337,
            ["hardhat"] = 310, ["chef"] = 336, ["cowboy"] = 295, ["viking"] = 314, ["witch"] = 332,
            ["bow"] = 278, ["sprout"] = 312, ["bunny"] = 335, ["shades"] = 208, ["glasses"] = 221,
            ["bandana"] = 244, ["mustache"] = 169, ["pirate"] = 238, ["beanie"] = 299, ["santa"] = 278,
            ["gradcap"] = 284, ["fez"] = 295, ["beret"] = 269, ["ushanka"] = 283, ["astronaut"] = 277,
            ["mushroom"] = 307, ["unicorn"] = 337, ["antlers"] = 323, ["bear"] = 262, ["flowercrown"] = 265,
            ["raincloud"] = 344, ["sharkfin"] = 331, ["blush"] = 138, ["clown"] = 150, ["bandit"] = 199,
            ["pumpkin"] = 278, ["tears"] = 137, ["bandage"] = 242, ["jester"] = 283, ["sombrero"] = 320,
            ["wizard"] = 327, ["knight"] = 305, ["pharaoh"] = 254, ["cone"] = 322, ["earmuffs"] = 255,
            ["panda"] = 264, ["owl"] = 294, ["pig"] = 269, ["vampire"] = 253, ["mummy"] = 241,
            ["monster"] = 260, ["unibrow"] = 235, ["goggles"] = 253, ["hockey"] = 239, ["threed"] = 213,
            ["idea"] = 336, ["question"] = 331, ["alert"] = 335, ["music"] = 330, ["flames"] = 334,
            ["arrow"] = 232, ["nest"] = 302, ["dizzy"] = 294, ["kitty"] = 307, ["catbeanie"] = 315,
            ["cap"] = 300, ["bucket"] = 289, ["tiara"] = 288, ["froghat"] = 309, ["chick"] = 332,
            ["kittynose"] = 146, ["buttonnose"] = 154, ["potato"] = 166, ["beak"] = 146, ["dognose"] = 142,
            ["snout"] = 153, ["handlebar"] = 168, ["walrus"] = 163, ["pencil"] = 147, ["curly"] = 156,
            ["dali"] = 161, ["whiskers"] = 157, ["axolotl"] = 265, ["buns"] = 306, ["strawberry"] = 329,
            ["snail"] = 337, ["foxears"] = 303, ["beeband"] = 343, ["heartnose"] = 158, ["bunnynose"] = 153,
            ["bearnose"] = 151, ["bandaid"] = 149, ["bubble"] = 153, ["milk"] = 143, ["chevron"] = 152,
            ["pinkstache"] = 164, ["heartstache"] = 143, ["emofringe"] = 259, ["spikes"] = 342,
            ["rockerhair"] = 296, ["studband"] = 290, ["clawclip"] = 340, ["pigtails"] = 258,
            ["heartclips"] = 283, ["batclip"] = 304, ["starclips"] = 282, ["emoliner"] = 228, ["lashes"] = 237,
            ["corpsepaint"] = 231, ["septum"] = 137, ["undereye"] = 155, ["glitter"] = 169,
            ["muttonchops"] = 219, ["rocker"] = 149, ["chompfangs"] = 113, ["nosehole"] = 147, ["crack"] = 245,
            ["gentleman"] = 311, ["imp"] = 338, ["capybara"] = 289,
        };

    // Toppers that can be recolored.
    internal static readonly HashSet<string> ColorableToppers = new(StringComparer.Ordinal)
    {
        "partyhat", "hardhat", "cowboy", "witch", "bow", "mustache", "beret", "wizard", "earmuffs", "catbeanie",
        "cap", "bucket", "buttonnose", "handlebar", "walrus", "curly", "dali", "buns", "chevron", "emofringe",
        "spikes", "rockerhair", "studband", "clawclip", "pigtails", "heartclips", "batclip", "starclips",
        "emoliner", "lashes", "undereye", "glitter", "muttonchops", "rocker",
    };

    // Jaw overlays that can be recolored.
    internal static readonly HashSet<string> ColorableJawOverlays = new(StringComparer.Ordinal)
    {
        "beard", "goatee", "bubblegum", "pacifier", "bowtie", "lipstick", "pout", "choker", "spikecollar",
    };

}
