/*
 * Builds a full-page head chooser that the caller drives entirely through the title, description,
 * current id and callbacks passed to Open. Open adds an optional clear button, then a standalone
 * "default" row, then one labelled block per group from HeadStylesCore.PickerSections. Each row is
 * made by AddVariantRow, which captions it through DisplayName and RowCaption and draws a head
 * preview. Any pick closes the page before the caller's callback runs. After the rows are built,
 * the page scrolls to the first row matching the current value and only then opens.
 */
using System;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI.Kit;
using UnityEngine;

namespace SharePermissions.UI;

/// <summary>
/// The head chooser: pick any variant as a whole head. It is handed the title, the copy and the
/// current value rather than the section it belongs to, so the same chooser serves any caller.
/// </summary>
internal static class HeadPickerPage
{
  // Bigger than a glyph so a hat still reads on its own.
  internal const float PreviewScale = 0.24f;
  /// <summary>
  /// Passed together with PreviewScale to HeadPreview.Build for every row, so all previews share
  /// one placement within their button.
  /// </summary>
  internal static readonly Vector2 PreviewCentre = new(226f, 9f);

  /// <summary>
  /// Lay out every variant the catalogue offers, grouped the way they are worn.
  /// </summary>
  internal static void Open(
    string title,
    string description,
    string current,
    Action<string> onPicked,
    string clearCaption = null,
    Action onClear = null)
  {
    // The page's own callback is an empty action, so nothing beyond what the rows and clear button
    // do happens through it.
    var page = MenuUiHelpers.CreatePage(title, () => { });
    MenuUiHelpers.AddLabel(page, description);
    // The clear button appears only when both the caption and the action are given; either one
    // alone adds nothing.
    if (onClear != null && clearCaption != null)
      MenuUiHelpers.AddScrollViewButton(page, clearCaption, () =>
      {
        // The page is closed before onClear runs, so the callback acts with this chooser already
        // gone.
        MenuUiHelpers.ClosePage(page);
        onClear();
      });

    // The default sits apart as the escape hatch; what follows is the catalogue itself.
    AddVariantRow(page, "default", current == "default", chosen =>
    {
      // As with every row, close first and then report, so the caller's handler never runs with
      // the chooser still showing.
      MenuUiHelpers.ClosePage(page);
      // For this row chosen is always "default", the id captured by AddVariantRow.
      onPicked(chosen);
    });

    // Holds the first catalogue row whose id equals current. It stays null when current is
    // "default", null or absent from the catalogue, and then no scroll happens.
    KitScrollRow currentRow = null;
    // Headings and rows appear in exactly the order PickerSections yields its (group, ids) pairs.
    foreach (var (group, ids) in HeadStylesCore.PickerSections())
    {
      // Group headings are smaller grey rich text, set apart from the variant rows below them.
      MenuUiHelpers.AddLabel(page, "<size=75%><color=#6f7d88>" + GroupName(group) + "</color></size>");
      foreach (var id in ids)
      {
        // Every row whose id equals current gets the current styling, so an id listed in two
        // groups is marked twice.
        var row = AddVariantRow(page, id, id == current, chosen =>
        {
          MenuUiHelpers.ClosePage(page);
          onPicked(chosen);
        });
        // The null check keeps the first match, so only the earliest occurrence becomes the scroll
        // target.
        if (id == current && currentRow == null)
          currentRow = row;
      }
    }

    // A long list with the set one buried in it is unusable, so bring it into view.
    if (currentRow != null)
      page.scrollView.ScrollToRow(currentRow);
    // Opening comes last, after every row exists and the scroll position is set.
    MenuUiHelpers.OpenPage(page);
  }

  /// <summary>
  /// For example, RowCaption("Halo", true) gives the name wrapped in a blue colour tag, two spaces,
  /// then the localized "(current)" in smaller grey. When isCurrent is false it returns the name
  /// unchanged. The tags render only because AddVariantRow turns on rich text.
  /// </summary>
  internal static string RowCaption(string name, bool isCurrent) =>
    isCurrent
      ? "<color=#66b2ff>" + name + "</color>  <size=75%><color=#6f7d88>" + Loc.T("(current)") + "</color></size>"
      : name;

  /// <summary>
  /// Maps each known group to its localized heading. Any other group value falls through to "More
  /// heads" instead of throwing.
  /// </summary>
  internal static string GroupName(HeadStylesCore.HeadGroup group) => group switch
  {
    HeadStylesCore.HeadGroup.Hats => Loc.T("Hats and headgear"),
    HeadStylesCore.HeadGroup.FaceItems => Loc.T("Worn on the face"),
    HeadStylesCore.HeadGroup.Faces => Loc.T("Whole faces"),
    HeadStylesCore.HeadGroup.Eyes => Loc.T("Eyes"),
    HeadStylesCore.HeadGroup.OverHead => Loc.T("Over the head"),
    HeadStylesCore.HeadGroup.Mouths => Loc.T("Mouths and chins"),
    _ => Loc.T("More heads"),
  };

  /// <summary>
  /// Turns a catalogue id into its localized caption, and captions need not echo the id: "fangs"
  /// shows as "Tusks", "threed" as "3D glasses". Any id not listed, "default" included, gets
  /// "Default".
  /// </summary>
  internal static string DisplayName(string id) => id switch
  {
    "halo" => Loc.T("Halo"),
    "horns" => Loc.T("Horns"),
    "captain" => Loc.T("Captain"),
    "headset" => Loc.T("Headset"),
    "tophat" => Loc.T("Top hat"),
    "propeller" => Loc.T("Propeller"),
    "mohawk" => Loc.T("Mohawk"),
    "antenna" => Loc.T("Antenna"),
    "cat" => Loc.T("Cat"),
    "cyclops" => Loc.T("Cyclops"),
    "visor" => Loc.T("Visor"),
    "sleepy" => Loc.T("Sleepy"),
    "angry" => Loc.T("Angry"),
    "boxy" => Loc.T("Boxy"),
    "chomper" => Loc.T("Chomper"),
    "partyhat" => Loc.T("Party hat"),
    "hardhat" => Loc.T("Hard hat"),
    "chef" => Loc.T("Chef"),
    "cowboy" => Loc.T("Cowboy"),
    "viking" => Loc.T("Viking"),
    "witch" => Loc.T("Witch"),
    "bow" => Loc.T("Bow"),
    "sprout" => Loc.T("Sprout"),
    "bunny" => Loc.T("Bunny"),
    "shades" => Loc.T("Shades"),
    "glasses" => Loc.T("Glasses"),
    "bandana" => Loc.T("Bandana"),
    "mustache" => Loc.T("Mustache"),
    "pirate" => Loc.T("Pirate"),
    "hearts" => Loc.T("Heart eyes"),
    "stars" => Loc.T("Star eyes"),
    "xeyes" => Loc.T("X eyes"),
    "happy" => Loc.T("Happy"),
    "cracked" => Loc.T("Cracked"),
    "skull" => Loc.T("Skull"),
    "beanie" => Loc.T("Beanie"),
    "santa" => Loc.T("Santa hat"),
    "gradcap" => Loc.T("Grad cap"),
    "fez" => Loc.T("Fez"),
    "beret" => Loc.T("Beret"),
    "ushanka" => Loc.T("Ushanka"),
    "astronaut" => Loc.T("Astronaut"),
    "mushroom" => Loc.T("Mushroom"),
    "unicorn" => Loc.T("Unicorn"),
    "antlers" => Loc.T("Antlers"),
    "bear" => Loc.T("Bear ears"),
    "flowercrown" => Loc.T("Flower crown"),
    "raincloud" => Loc.T("Rain cloud"),
    "sharkfin" => Loc.T("Shark fin"),
    "blush" => Loc.T("Blush"),
    "clown" => Loc.T("Clown nose"),
    "bandit" => Loc.T("Bandit mask"),
    "wink" => Loc.T("Wink"),
    "spiral" => Loc.T("Spiral eyes"),
    "dollar" => Loc.T("Dollar eyes"),
    "triclops" => Loc.T("Three eyes"),
    "googly" => Loc.T("Googly eyes"),
    "pumpkin" => Loc.T("Pumpkin"),
    "tears" => Loc.T("Crying"),
    "bandage" => Loc.T("Bandage"),
    "jester" => Loc.T("Jester"),
    "sombrero" => Loc.T("Sombrero"),
    "wizard" => Loc.T("Wizard"),
    "knight" => Loc.T("Knight"),
    "pharaoh" => Loc.T("Pharaoh"),
    "cone" => Loc.T("Traffic cone"),
    "earmuffs" => Loc.T("Earmuffs"),
    "panda" => Loc.T("Panda"),
    "owl" => Loc.T("Owl"),
    "pig" => Loc.T("Pig"),
    "alien" => Loc.T("Alien"),
    "zombie" => Loc.T("Zombie"),
    "vampire" => Loc.T("Vampire"),
    "mummy" => Loc.T("Mummy"),
    "monster" => Loc.T("Monster"),
    "sparkle" => Loc.T("Sparkly eyes"),
    "target" => Loc.T("Target eyes"),
    "pixel" => Loc.T("Pixel eyes"),
    "unibrow" => Loc.T("Unibrow"),
    "goggles" => Loc.T("Goggles"),
    "hockey" => Loc.T("Hockey mask"),
    "threed" => Loc.T("3D glasses"),
    "idea" => Loc.T("Light bulb"),
    "question" => Loc.T("Question mark"),
    "alert" => Loc.T("Alert"),
    "music" => Loc.T("Music"),
    "flames" => Loc.T("On fire"),
    "arrow" => Loc.T("Arrow"),
    "nest" => Loc.T("Bird nest"),
    "dizzy" => Loc.T("Dizzy"),
    "beard" => Loc.T("Beard"),
    "goatee" => Loc.T("Goatee"),
    "fangs" => Loc.T("Tusks"),
    "bucktooth" => Loc.T("Buck teeth"),
    "grill" => Loc.T("Gold grill"),
    "tongue" => Loc.T("Tongue out"),
    "braces" => Loc.T("Braces"),
    "stitches" => Loc.T("Stitches"),
    "zipper" => Loc.T("Zipper"),
    "underbite" => Loc.T("Underbite"),
    "kitty" => Loc.T("Kitty ears"),
    "catbeanie" => Loc.T("Cat beanie"),
    "cap" => Loc.T("Baseball cap"),
    "bucket" => Loc.T("Bucket hat"),
    "tiara" => Loc.T("Tiara"),
    "froghat" => Loc.T("Frog hat"),
    "chick" => Loc.T("Chick"),
    "kittyeyes" => Loc.T("Kitty eyes"),
    "anime" => Loc.T("Anime eyes"),
    "button" => Loc.T("Button eyes"),
    "tiny" => Loc.T("Tiny eyes"),
    "snake" => Loc.T("Snake eyes"),
    "flowereyes" => Loc.T("Flower eyes"),
    "crescent" => Loc.T("Moon eyes"),
    "kittynose" => Loc.T("Kitty nose"),
    "buttonnose" => Loc.T("Button nose"),
    "potato" => Loc.T("Potato nose"),
    "beak" => Loc.T("Beak"),
    "dognose" => Loc.T("Dog nose"),
    "snout" => Loc.T("Pig snout"),
    "handlebar" => Loc.T("Handlebar mustache"),
    "walrus" => Loc.T("Walrus mustache"),
    "pencil" => Loc.T("Pencil mustache"),
    "curly" => Loc.T("Curly mustache"),
    "dali" => Loc.T("Dali mustache"),
    "whiskers" => Loc.T("Whiskers"),
    "kittymouth" => Loc.T("Kitty mouth"),
    "gaptooth" => Loc.T("Gap tooth"),
    "shark" => Loc.T("Shark teeth"),
    "goldtooth" => Loc.T("Gold tooth"),
    "axolotl" => Loc.T("Axolotl gills"),
    "buns" => Loc.T("Space buns"),
    "strawberry" => Loc.T("Strawberry hat"),
    "snail" => Loc.T("Snail"),
    "foxears" => Loc.T("Fox ears"),
    "beeband" => Loc.T("Bee antennae"),
    "paw" => Loc.T("Paw eyes"),
    "joy" => Loc.T("Smiling eyes"),
    "squint" => Loc.T("Squinting eyes"),
    "puppy" => Loc.T("Puppy eyes"),
    "clover" => Loc.T("Clover eyes"),
    "gem" => Loc.T("Gem eyes"),
    "heartnose" => Loc.T("Heart nose"),
    "bunnynose" => Loc.T("Bunny nose"),
    "bearnose" => Loc.T("Bear muzzle"),
    "bandaid" => Loc.T("Nose bandage"),
    "bubble" => Loc.T("Nose bubble"),
    "milk" => Loc.T("Milk mustache"),
    "chevron" => Loc.T("Chevron mustache"),
    "pinkstache" => Loc.T("Pink mustache"),
    "heartstache" => Loc.T("Heart mustache"),
    "bubblegum" => Loc.T("Bubblegum"),
    "lollipop" => Loc.T("Lollipop"),
    "pacifier" => Loc.T("Pacifier"),
    "blep" => Loc.T("Blep"),
    "scarf" => Loc.T("Scarf"),
    "bowtie" => Loc.T("Bow tie"),
    "rose" => Loc.T("Rose"),
    "emofringe" => Loc.T("Emo bangs"),
    "spikes" => Loc.T("Liberty spikes"),
    "rockerhair" => Loc.T("Rocker hair"),
    "studband" => Loc.T("Studded band"),
    "clawclip" => Loc.T("Claw clip"),
    "pigtails" => Loc.T("Pigtails"),
    "heartclips" => Loc.T("Heart clips"),
    "batclip" => Loc.T("Bat clip"),
    "starclips" => Loc.T("Star clips"),
    "emoliner" => Loc.T("Emo eyeliner"),
    "lashes" => Loc.T("Long lashes"),
    "droopy" => Loc.T("Droopy eyes"),
    "corpsepaint" => Loc.T("Corpse paint"),
    "septum" => Loc.T("Septum ring"),
    "undereye" => Loc.T("Under-eye hearts"),
    "glitter" => Loc.T("Cheek glitter"),
    "muttonchops" => Loc.T("Mutton chops"),
    "rocker" => Loc.T("Rocker mustache"),
    "snakebites" => Loc.T("Lip rings"),
    "lipstick" => Loc.T("Lipstick"),
    "pout" => Loc.T("Glossy pout"),
    "choker" => Loc.T("Choker"),
    "spikecollar" => Loc.T("Spiked collar"),
    "chain" => Loc.T("Padlock chain"),
    "chompfangs" => Loc.T("Chomper fangs"),
    "nosehole" => Loc.T("Skull nose"),
    "crack" => Loc.T("Crack"),
    _ => Loc.T("Default"),
  };

  /// <summary>
  /// Adds one clickable row for id to the page's scroll view. Clicking passes that same id to
  /// choose. Returns the row's KitScrollRow so Open can scroll to it.
  /// </summary>
  private static KitScrollRow AddVariantRow(KitPopupPage page, string id, bool isCurrent, Action<string> choose)
  {
    // Filled inside the scroll-view callback. It lets the method return the button that the
    // callback created.
    KitButton row = null;
    // The callback creates the button under the given scrollView and hands back its RectTransform
    // for the scroll view to hold.
    page.AddElementToScrollView(scrollView =>
    {
      // The label starts empty and is filled in below. The lambda captures id, so each row reports
      // its own variant and not the loop's last one.
      var b = MenuKit.CreateREPOButton("", () => choose(id), scrollView);
      // Without rich text, the colour and size tags from RowCaption would show as literal text.
      b.labelTMP.richText = true;
      // A compact row shows more of a long catalogue at once.
      b.labelTMP.fontSize = 14f;
      // Every row gets the same fixed 250 by 24 size, so the list keeps an even pitch whatever the
      // caption length.
      MenuUiHelpers.PinButtonSize(b, new Vector2(250f, 24f));
      // The caption names the variant rather than repeating the catalogue's id.
      b.labelTMP.text = RowCaption(DisplayName(id), isCurrent);

      // The head as this variant dresses it.
      HeadPreview.Build(b.rectTransform, HeadLook.Whole(id), PreviewScale, PreviewCentre);
      // Stored here so the method can return it after AddElementToScrollView finishes.
      row = b;
      // The scroll view gets the button's own RectTransform, so the row and the button are the
      // same object.
      return b.rectTransform;
    });
    // Returns null if the callback has not run by this point. Otherwise returns the button's
    // KitScrollRow component, which Unity's GetComponent gives as null when the component is
    // absent.
    return row != null ? row.GetComponent<KitScrollRow>() : null;
  }
}
