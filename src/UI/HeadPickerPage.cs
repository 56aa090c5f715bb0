/*
 * Builds and opens a popup menu page for choosing a head piece by id. Open adds an optional clear
 * row, a default row, and then one labelled section per group from HeadStylesCore.PickerSections,
 * with a row for each piece in it. AddVariantRow builds each row as a button with a preview, and
 * RowCaption and WinterTag make up its caption. Closing the page, picking a piece and the clear
 * row all end in one shared back callback that is guarded so onBack runs at most once.
 */
using System;
using System.Collections.Generic;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI.Kit;
using TMPro;
using UnityEngine;

namespace SharePermissions.UI;

/// <summary>
/// The head picker. Every head piece is listed, grouped by where it sits on the head, and
/// labelled (Halo, Horns, Sleepy). The grouping comes from HeadStylesCore.
///
/// The current pick is lit and scrolled to when the page opens, and each row carries a
/// preview of the piece.
/// </summary>
internal static class HeadPickerPage
{
    /// <summary>
    /// Scale handed to HeadPreview.Build for every row's preview, together with PreviewCentre.
    /// </summary>
    internal const float PreviewScale = 0.24f;

    // The preview reaches across the button, but only a little, so the label sits in the
    // middle of it instead of off its right side.
    internal static readonly Vector2 PreviewCentre = new Vector2(226, 9);

    /// <summary>
    /// Builds the page, fills it and opens it; the result reaches the caller only through onPicked
    /// or onClear, each followed by onBack. current is compared by exact string to each id, so it
    /// must match an id from PickerSections, or "default", to be lit.
    /// </summary>
    internal static void Open(string title, string description, string current,
        Action<string> onPicked, string? clearCaption = null, Action? onClear = null,
        Action? onBack = null)
    {
        // The close button, a pick and the clear row all lead back, but onBack runs only once.
        bool backDone = false;
        // Shared by the page's close callback, choose and the clear row, so whichever path reaches
        // it first runs onBack and later calls return at once.
        void back()
        {
            if (backDone) return;
            backDone = true;
            onBack?.Invoke();
        }

        // back is handed to the page here, so leaving through the page's own close also runs
        // onBack.
        KitPopupPage page = MenuUiHelpers.CreatePage(title, back, false);
        MenuUiHelpers.AddLabel(page, description);
        // The clear row appears only when both a caption and a handler are given; with either one
        // null there is no way to clear from this page.
        if (onClear != null && clearCaption != null)
        {
            MenuUiHelpers.AddScrollViewButton(page, clearCaption, delegate
            {
                // The page is closed before the callbacks run, so any page opened by onClear or
                // onBack is not closed along with this one.
                MenuUiHelpers.ClosePage(page);
                onClear();
                back();
            });
        }

        // Same order as the clear row: close the page, report the id, then go back.
        void choose(string id)
        {
            MenuUiHelpers.ClosePage(page);
            onPicked(id);
            back();
        }

        // The row worth scrolling to, so whoever came here to look at the horns does not
        // land at the top of a long list.
        KitScrollRow? current_row = null;
        // Section rows go through here so the current one can be remembered for scrolling.
        void addRow(string id)
        {
            KitScrollRow? row = AddVariantRow(page, id, id == current, choose);
            // The null check keeps the first match, so if an id shows up in more than one section
            // the page scrolls to its earliest row.
            if (id == current && current_row == null) current_row = row;
        }

        // Default first, then every section with its pieces.
        AddVariantRow(page, "default", current == "default", choose);
        foreach ((HeadStylesCore.HeadGroup group, IReadOnlyList<string> pieces) in HeadStylesCore.PickerSections())
        {
            // Each section starts with a small header in a muted colour, made with rich-text tags.
            MenuUiHelpers.AddLabel(page, "<size=75%><color=#6f7d88>" + GroupName(group) + "</color></size>");
            foreach (string id in pieces) addRow(id);
        }

        // Scrolling is requested after every row exists and before the page is opened.
        if (current_row != null) page.scrollView.ScrollToRow(current_row);
        MenuUiHelpers.OpenPage(page);
    }

    /// <summary>
    /// Translated header for a section; any group not listed falls through to "More heads".
    /// </summary>
    internal static string GroupName(HeadStylesCore.HeadGroup group) => group switch
    {
        HeadStylesCore.HeadGroup.Hats           => Loc.T("Hats and headgear"),
        HeadStylesCore.HeadGroup.FaceItems      => Loc.T("Worn on the face"),
        HeadStylesCore.HeadGroup.Faces          => Loc.T("Whole faces"),
        HeadStylesCore.HeadGroup.Eyes           => Loc.T("Eyes"),
        HeadStylesCore.HeadGroup.OverHead       => Loc.T("Over the head"),
        HeadStylesCore.HeadGroup.Mouths         => Loc.T("Mouths and chins"),
        _                                       => Loc.T("More heads"),
    };

    // Display names.
    internal static string DisplayName(string id) => id switch
    {
        "halo" => Loc.T("Halo"), "horns" => Loc.T("Horns"), "captain" => Loc.T("Captain"),
        "headset" => Loc.T("Headset"), "tophat" => Loc.T("Top hat"), "propeller" => Loc.T("Propeller"),
        "mohawk" => Loc.T("Mohawk"), "antenna" => Loc.T("Antenna"), "cat" => Loc.T("Cat"),
        "cyclops" => Loc.T("Cyclops"), "visor" => Loc.T("Visor"), "sleepy" => Loc.T("Sleepy"),
        "angry" => Loc.T("Angry"), "boxy" => Loc.T("Boxy"), "chomper" => Loc.T("Chomper"),
        "partyhat" => Loc.T("Party hat"), "hardhat" => Loc.T("Hard hat"), "chef" => Loc.T("Chef"),
        "cowboy" => Loc.T("Cowboy"), "viking" => Loc.T("Viking"), "witch" => Loc.T("Witch"),
        "bow" => Loc.T("Bow"), "sprout" => Loc.T("Sprout"), "bunny" => Loc.T("Bunny"),
        "shades" => Loc.T("Shades"), "glasses" => Loc.T("Glasses"),
        "bandana" => Loc.T("Bandana"), "mustache" => Loc.T("Mustache"),
        "pirate" => Loc.T("Pirate"), "hearts" => Loc.T("Heart eyes"), "stars" => Loc.T("Star eyes"),
        "xeyes" => Loc.T("X eyes"), "happy" => Loc.T("Happy"), "cracked" => Loc.T("Cracked"),
        "skull" => Loc.T("Skull"), "beanie" => Loc.T("Beanie"), "santa" => Loc.T("Santa hat"),
        "gradcap" => Loc.T("Grad cap"), "fez" => Loc.T("Fez"), "beret" => Loc.T("Beret"),
        "ushanka" => Loc.T("Ushanka"), "astronaut" => Loc.T("Astronaut"),
        "mushroom" => Loc.T("Mushroom"), "unicorn" => Loc.T("Unicorn"),
        "antlers" => Loc.T("Antlers"), "bear" => Loc.T("Bear ears"),
        "flowercrown" => Loc.T("Flower crown"), "raincloud" => Loc.T("Rain cloud"),
        "sharkfin" => Loc.T("Shark fin"), "blush" => Loc.T("Blush"),
        "clown" => Loc.T("Clown nose"), "bandit" => Loc.T("Bandit mask"),
        "wink" => Loc.T("Wink"), "spiral" => Loc.T("Spiral eyes"), "dollar" => Loc.T("Dollar eyes"),
        "triclops" => Loc.T("Three eyes"), "googly" => Loc.T("Googly eyes"),
        "pumpkin" => Loc.T("Pumpkin"), "tears" => Loc.T("Crying"), "bandage" => Loc.T("Bandage"),
        "jester" => Loc.T("Jester"), "sombrero" => Loc.T("Sombrero"),
        "wizard" => Loc.T("Wizard"), "knight" => Loc.T("Knight"), "pharaoh" => Loc.T("Pharaoh"),
        "cone" => Loc.T("Traffic cone"), "earmuffs" => Loc.T("Earmuffs"),
        "panda" => Loc.T("Panda"), "owl" => Loc.T("Owl"), "pig" => Loc.T("Pig"),
        "alien" => Loc.T("Alien"), "zombie" => Loc.T("Zombie"), "vampire" => Loc.T("Vampire"),
        "mummy" => Loc.T("Mummy"), "monster" => Loc.T("Monster"),
        "sparkle" => Loc.T("Sparkly eyes"), "target" => Loc.T("Target eyes"),
        "pixel" => Loc.T("Pixel eyes"), "unibrow" => Loc.T("Unibrow"),
        "goggles" => Loc.T("Goggles"), "hockey" => Loc.T("Hockey mask"), "threed" => Loc.T("3D glasses"),
        "idea" => Loc.T("Light bulb"), "question" => Loc.T("Question mark"),
        "alert" => Loc.T("Alert"), "music" => Loc.T("Music"), "flames" => Loc.T("On fire"),
        "arrow" => Loc.T("Arrow"), "nest" => Loc.T("Bird nest"), "dizzy" => Loc.T("Dizzy"),
        "beard" => Loc.T("Beard"), "goatee" => Loc.T("Goatee"), "fangs" => Loc.T("Tusks"),
        "bucktooth" => Loc.T("Buck teeth"), "grill" => Loc.T("Gold grill"),
        "tongue" => Loc.T("Tongue out"), "braces" => Loc.T("Braces"), "stitches" => Loc.T("Stitches"),
        "zipper" => Loc.T("Zipper"), "underbite" => Loc.T("Underbite"),
        "kitty" => Loc.T("Kitty ears"), "catbeanie" => Loc.T("Cat beanie"), "cap" => Loc.T("Baseball cap"),
        "bucket" => Loc.T("Bucket hat"), "tiara" => Loc.T("Tiara"), "froghat" => Loc.T("Frog hat"),
        "chick" => Loc.T("Chick"), "kittyeyes" => Loc.T("Kitty eyes"), "anime" => Loc.T("Anime eyes"),
        "button" => Loc.T("Button eyes"), "tiny" => Loc.T("Tiny eyes"), "snake" => Loc.T("Snake eyes"),
        "flowereyes" => Loc.T("Flower eyes"), "crescent" => Loc.T("Moon eyes"),
        "kittynose" => Loc.T("Kitty nose"), "buttonnose" => Loc.T("Button nose"),
        "potato" => Loc.T("Potato nose"), "beak" => Loc.T("Beak"),
        "dognose" => Loc.T("Dog nose"), "snout" => Loc.T("Pig snout"),
        "handlebar" => Loc.T("Handlebar mustache"), "walrus" => Loc.T("Walrus mustache"),
        "pencil" => Loc.T("Pencil mustache"), "curly" => Loc.T("Curly mustache"),
        "dali" => Loc.T("Dali mustache"), "whiskers" => Loc.T("Whiskers"),
        "kittymouth" => Loc.T("Kitty mouth"), "gaptooth" => Loc.T("Gap tooth"),
        "shark" => Loc.T("Shark teeth"), "goldtooth" => Loc.T("Gold tooth"),
        "axolotl" => Loc.T("Axolotl gills"), "buns" => Loc.T("Space buns"),
        "strawberry" => Loc.T("Strawberry hat"), "snail" => Loc.T("Snail"),
        "foxears" => Loc.T("Fox ears"), "beeband" => Loc.T("Bee antennae"), "paw" => Loc.T("Paw eyes"),
        "joy" => Loc.T("Smiling eyes"), "squint" => Loc.T("Squinting eyes"),
        "puppy" => Loc.T("Puppy eyes"), "clover" => Loc.T("Clover eyes"), "gem" => Loc.T("Gem eyes"),
        "heartnose" => Loc.T("Heart nose"), "bunnynose" => Loc.T("Bunny nose"),
        "bearnose" => Loc.T("Bear muzzle"), "bandaid" => Loc.T("Nose bandage"),
        "bubble" => Loc.T("Nose bubble"),
        "milk" => Loc.T("Milk mustache"), "chevron" => Loc.T("Chevron mustache"),
        "pinkstache" => Loc.T("Pink mustache"), "heartstache" => Loc.T("Heart mustache"),
        "bubblegum" => Loc.T("Bubblegum"), "lollipop" => Loc.T("Lollipop"),
        "pacifier" => Loc.T("Pacifier"), "blep" => Loc.T("Blep"),
        "scarf" => Loc.T("Scarf"), "bowtie" => Loc.T("Bow tie"), "rose" => Loc.T("Rose"),
        "emofringe" => Loc.T("Emo bangs"), "spikes" => Loc.T("Liberty spikes"),
        "rockerhair" => Loc.T("Rocker hair"), "studband" => Loc.T("Studded band"),
        "clawclip" => Loc.T("Claw clip"), "pigtails" => Loc.T("Pigtails"),
        "heartclips" => Loc.T("Heart clips"), "batclip" => Loc.T("Bat clip"),
        "starclips" => Loc.T("Star clips"),
        "emoliner" => Loc.T("Emo eyeliner"), "lashes" => Loc.T("Long lashes"),
        "droopy" => Loc.T("Droopy eyes"), "corpsepaint" => Loc.T("Corpse paint"),
        "septum" => Loc.T("Septum ring"), "undereye" => Loc.T("Under-eye hearts"),
        "glitter" => Loc.T("Cheek glitter"),
        "muttonchops" => Loc.T("Mutton chops"), "rocker" => Loc.T("Rocker mustache"),
        "snakebites" => Loc.T("Lip rings"), "lipstick" => Loc.T("Lipstick"), "pout" => Loc.T("Glossy pout"),
        "choker" => Loc.T("Choker"), "spikecollar" => Loc.T("Spiked collar"),
        "chain" => Loc.T("Padlock chain"), "chompfangs" => Loc.T("Chomper fangs"),
        "nosehole" => Loc.T("Skull nose"), "crack" => Loc.T("Crack"),
        "angrybrows" => Loc.T("Angry brows"), "worrybrows" => Loc.T("Worried brows"),
        "scar" => Loc.T("Scar"), "shiner" => Loc.T("Black eye"),
        "sweatdrop" => Loc.T("Sweat drop"), "angermark" => Loc.T("Anger mark"),
        "eyeblack" => Loc.T("Eye black"), "freckles" => Loc.T("Freckles"),
        "elfhat" => Loc.T("Elf hat"), "treehat" => Loc.T("Christmas tree"),
        "lightantlers" => Loc.T("Light-up antlers"), "giftbow" => Loc.T("Gift bow"),
        "snowpile" => Loc.T("Snow pile"), "icecrown" => Loc.T("Ice crown"),
        "coaleyes" => Loc.T("Coal eyes"), "carrotnose" => Loc.T("Carrot nose"),
        "icicles" => Loc.T("Frozen mustache"), "candycane" => Loc.T("Candy cane"),
        "bellcollar" => Loc.T("Sleigh bells"), "holly" => Loc.T("Holly"),
        "frostbrow" => Loc.T("Frosty brows"),
        _ => Loc.T("Default")
    };

    /// <summary>
    /// Adds one button row for id and returns its KitScrollRow so Open can scroll to it, or null if
    /// no button was made.
    /// </summary>
    private static KitScrollRow? AddVariantRow(KitPopupPage page, string id, bool isCurrent, Action<string> choose)
    {
        // made is filled in by the builder below, so it is non-null only if AddElementToScrollView
        // runs the builder before it returns.
        KitButton? made = null;
        // The builder gets the scroll view as its parent and hands back the button's RectTransform
        // as the element to place.
        page.AddElementToScrollView(scrollView =>
        {
            // The caption starts empty and is filled in below, after the size and text settings
            // are applied.
            KitButton button = MenuKit.CreateREPOButton("", () => choose(id), scrollView);
            // Needed because captions carry size and colour tags; with rich text off the tags
            // would show as plain text.
            button.labelTMP.richText = true;
            button.labelTMP.fontSize = 14;
            // The button is pinned to 250 by 24, and the preview centre of 226 is measured within
            // that width.
            MenuUiHelpers.PinButtonSize(button, new Vector2(250, 24));
            // For example, id "halo" with isCurrent true gives a coloured "Halo" followed by a
            // small "(current)". If IsWinterPiece is true for the id and the winter look is not
            // Off, a small "Winter" tag is added. Ids missing from DisplayName, "default" among
            // them, are labelled "Default".
            button.labelTMP.text = RowCaption(DisplayName(id), isCurrent) + WinterTag(id);
            // So people can see what they're picking rather than choosing by name alone.
            HeadPreview.Build(button.rectTransform, HeadLook.Whole(id), PreviewScale, PreviewCentre);
            // Stored so the row can be found once the builder returns.
            made = button;
            // The button's own RectTransform is what the scroll view lays out as the row.
            return button.rectTransform;
        }, 0f, 2f);
        // The row holds two images, so it's the row that gets lit and scrolled to rather
        // than either of them.
        return made != null ? made.GetComponent<KitScrollRow>() : null;
    }

    // Only the winter pieces, only while the winter look is not switched off, and the
    // label stays in the game's own language.
    internal static string WinterTag(string id)
    {
        // Any id that is not a winter piece gets no tag, and the setting is not read at all.
        if (!HeadStylesCore.IsWinterPiece(id)) return "";
        try
        {
            // With the winter look switched off, winter pieces are listed without the tag.
            if (ModConfig.WinterLook.Value == WinterLook.Off) return "";
        }
        catch
        {
            // If reading the setting throws, the tag is left out rather than letting the error
            // break the row.
            return "";
        }

        // Two spaces set the tag apart from the name, and the text is sized at three quarters of
        // the label.
        return "  <size=75%><color=#9fd4ff>" + Loc.T("Winter") + "</color></size>";
    }

    // The current row is lit and marked.
    internal static string RowCaption(string name, bool isCurrent) =>
        isCurrent ? "<color=#66b2ff>" + name + "</color>  <size=75%><color=#6f7d88>" + Loc.T("(current)") + "</color></size>"
                  : name;
}
