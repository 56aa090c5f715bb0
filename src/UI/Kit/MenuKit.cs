using System;
using System.Collections.Generic;
using System.Reflection;
using SharePermissions.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SharePermissions.UI.Kit;

// Builds menu elements for mods: a plain button, a label, a two-way toggle,
// an input field, an integer slider, and a page of its own.
//
// Every element is cloned from the menus the game builds at runtime (the
// templates are looked up by name and cached), so the game's look comes
// along. The game's own behaviours named by each factory are stripped from
// the clone and a component of the kit is added in their place. Every clone
// also loses its LocalizationChangedEvent.
internal static class MenuKit
{
	private const string ButtonTemplateName = "Menu Button - Quit game";
	private const string ToggleTemplateName = "Bool Setting - Push to Talk";
	private const string SliderTemplateName = "Slider - microphone";
	private const string LabelTemplateName = "Header Movement";
	private static RectTransform buttonTemplate;
	private static RectTransform toggleTemplate;
	private static RectTransform sliderTemplate;
	private static RectTransform labelTemplate;
	private static RectTransform pageTemplate;
	private static Transform workshop;

	// Builders registered by other code, run every time the page is built.
	// A builder that throws is logged and the others still run.
	private static Action<Transform> lobbyBuilders;
	private static Action<Transform> escapeBuilders;
	private static Action<Transform> mainMenuBuilders;

	// The game's MenuPage.SetInteractable, resolved on first use; null when
	// the method is not found.
	private static MethodInfo setInteractable;
	private static bool setInteractableResolved;
	private const BindingFlags AnyInstance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

	internal static void AddElementToLobbyMenu(Action<Transform> builder) => lobbyBuilders += builder;

	internal static void AddElementToEscapeMenu(Action<Transform> builder) => escapeBuilders += builder;

	internal static void AddElementToMainMenu(Action<Transform> builder) => mainMenuBuilders += builder;

	internal static void RunLobbyBuilders(Transform page) => RunBuilders(lobbyBuilders, page, "lobby");

	internal static void RunEscapeBuilders(Transform page) => RunBuilders(escapeBuilders, page, "escape");

	internal static void RunMainMenuBuilders(Transform page) => RunBuilders(mainMenuBuilders, page, "main");

	private static void RunBuilders(Action<Transform> builders, Transform page, string where)
	{
		// A null delegate means nothing was ever registered, so there is nothing to run.
		if (builders is null)
		{
			return;
		}

		// Each builder is called on its own rather than through the combined delegate, so one that
		// throws does not stop the ones after it.
		foreach (var builder in builders.GetInvocationList())
		{
			try
			{
				((Action<Transform>)builder)(page);
			}
			catch (Exception ex)
			{
				Plugin.Logger.LogError($"Building the {where} menu's mod elements failed: {ex}");
			}
		}
	}

	#region Factories

	internal static KitButton CreateREPOButton(string text, Action onClick, Transform parent, Vector2 localPosition = default)
	{
		// The game's popup behaviour is stripped so a click only runs the kit's action.
		var clone = Clone(Template(ref buttonTemplate, ButtonTemplateName, MenuPageIndex.Main), parent, "Button - " + text, localPosition,
			typeof(MenuButtonPopUp));
		var kit = clone.gameObject.AddComponent<KitButton>();
		kit.Init(text, onClick);
		return kit;
	}

	internal static KitLabel CreateREPOLabel(string text, Transform parent, Vector2 localPosition = default)
	{
		var clone = Clone(Template(ref labelTemplate, LabelTemplateName, MenuPageIndex.SettingsControls), parent, "Label - " + text, localPosition);
		var kit = clone.gameObject.AddComponent<KitLabel>();
		kit.Init(text);
		return kit;
	}

	internal static KitToggle CreateREPOToggle(string text, Action<bool> onToggle, Transform parent, Vector2 localPosition = default,
		string leftButtonText = "ON", string rightButtonText = "OFF", bool defaultValue = false)
	{
		var clone = Clone(Template(ref toggleTemplate, ToggleTemplateName, MenuPageIndex.SettingsAudio), parent, "Toggle - " + text, localPosition,
			typeof(MenuTwoOptions), typeof(AudioButtonPushToTalk), typeof(MenuSettingElement));
		var kit = clone.gameObject.AddComponent<KitToggle>();
		kit.Init(text, leftButtonText, rightButtonText, defaultValue, onToggle);
		return kit;
	}

	// Built on the toggle row's template.
	internal static KitInputField CreateREPOInputField(string labelText, Action<string> onValueChanged, Transform parent, Vector2 localPosition = default,
		bool onlyNotifyOnSubmit = false, string placeholder = "", string defaultValue = "")
	{
		// The input field shares the toggle's cached template, so whichever of the two is built
		// first does the lookup for both.
		var clone = Clone(Template(ref toggleTemplate, ToggleTemplateName, MenuPageIndex.SettingsAudio), parent, "Input Field - " + labelText, localPosition,
			typeof(MenuTwoOptions), typeof(AudioButtonPushToTalk), typeof(MenuSettingElement));
		var kit = clone.gameObject.AddComponent<KitInputField>();
		kit.Init(labelText, onValueChanged, onlyNotifyOnSubmit, placeholder, defaultValue);
		return kit;
	}

	// An input field without a label, marked as a search bar.
	internal static KitInputField CreateSearchBar(string placeholder, Action<string> onValueChanged, Transform parent)
	{
		// An empty label text is passed; the search bar shows only its placeholder.
		var field = CreateREPOInputField("", onValueChanged, parent, placeholder: placeholder);
		field.MakeSearchBar();
		return field;
	}

	// Cloned from the game's microphone volume slider.
	internal static KitSlider CreateREPOSlider(string text, string description, Action<int> onValueChanged, Transform parent, Vector2 localPosition = default,
		int min = 0, int max = 1, int defaultValue = 0, string prefix = "", string postfix = "")
	{
		var clone = Clone(Template(ref sliderTemplate, SliderTemplateName, MenuPageIndex.SettingsAudio), parent, "Int Slider - " + text, localPosition,
			typeof(MenuSliderMicrophone), typeof(MenuSlider), typeof(MenuSliderPointer), typeof(MenuSettingElement));
		var kit = clone.gameObject.AddComponent<KitSlider>();
		kit.Init(text, min, max, defaultValue, prefix, postfix, onValueChanged);
		return kit;
	}

	// A page of its own, cloned from the game's graphics settings page and
	// placed under the game's menu holder.
	internal static KitPopupPage CreateREPOPopupPage(string headerText, bool pageDimmerVisibility, float spacing)
	{
		// The page is parented to the menu holder, so building one before the holder exists would
		// leave it with no place in the menu.
		if (MenuHolder.instance == null)
		{
			throw new InvalidOperationException("The game's menu holder does not exist yet");
		}

		// With wholePage the name is never searched for; the page's own root transform is the
		// template.
		var template = Template(ref pageTemplate, "Menu Page Settings Graphics", MenuPageIndex.SettingsGraphics, wholePage: true);
		var clone = Clone(template, MenuHolder.instance.transform, "Menu Page " + headerText, Vector2.zero, typeof(MenuPageSettingsPage));
		var kit = clone.gameObject.AddComponent<KitPopupPage>();
		kit.Init(headerText, pageDimmerVisibility, spacing);
		return kit;
	}

	#endregion

	/// <summary>
	/// The game's own element to clone from, looked up by name in the page
	/// with the given index (or that page itself) and cached.
	/// </summary>
	private static RectTransform Template(ref RectTransform cache, string name, MenuPageIndex index, bool wholePage = false)
	{
		// Once found, a template is never looked up again, even if the game rebuilds its menus; a
		// destroyed template compares equal to null and is looked up again.
		if (cache != null)
		{
			return cache;
		}

		var menu = MenuManager.instance;
		if (menu == null || menu.menuPages is null)
		{
			throw new InvalidOperationException("The game's menu manager is not ready");
		}

		foreach (var page in menu.menuPages)
		{
			if (page is not null && page.menuPageIndex == index && page.menuPage != null)
			{
				Transform root = page.menuPage.transform;
				// A root that is not a RectTransform gives null here, and the search moves on to
				// the next page with the same index.
				var found = wholePage ? root as RectTransform : FindDeep(root, name);
				if (found != null)
				{
					return cache = found;
				}
			}
		}

		// Reaching here means no page with this index held the element, so the factory cannot
		// build anything.
		throw new InvalidOperationException($"Menu template \"{name}\" not found in the game's {index} page - the game's menus changed");
	}

	private static RectTransform FindDeep(Transform root, string name)
	{
		// Inactive children are included, so templates on pages that are currently closed are
		// still found.
		foreach (var rect in root.GetComponentsInChildren<RectTransform>(true))
		{
			if (rect.name == name)
			{
				return rect;
			}
		}

		return null;
	}

	/// <remarks>
	/// Clones are made under an inactive, parent-less workshop object and
	/// moved to their parent once the stripped components are gone.
	/// </remarks>
	private static RectTransform Clone(RectTransform template, Transform parent, string name, Vector2 localPosition, params System.Type[] strip)
	{
		// Instantiating under the inactive workshop keeps Awake and OnEnable of the copied game
		// behaviours from running before they are stripped.
		var clone = UnityEngine.Object.Instantiate(template, Workshop(), false);
		clone.name = name;
		foreach (var type in strip)
		{
			// DestroyImmediate is needed so the stripped components are gone before the clone
			// becomes active under its parent; a deferred Destroy would let them wake up for one
			// frame.
			DestroyAll(clone, type);
		}

		DestroyAll(clone, typeof(LocalizationChangedEvent));

		// The position is set before reparenting; SetParent with false keeps local values, so the
		// position holds in the new parent's space.
		clone.localPosition = localPosition;
		clone.SetParent(parent, false);
		return clone;
	}

	private static void DestroyAll(Component root, System.Type type)
	{
		foreach (var component in root.GetComponentsInChildren(type, true))
		{
			try
			{
				// One component that cannot be destroyed, for example because another component
				// requires it, is logged and the rest are still stripped.
				UnityEngine.Object.DestroyImmediate(component);
			}
			catch (Exception ex)
			{
				Plugin.Logger.LogWarning($"Menu kit could not strip {type.Name} from {root.name}: {ex.Message}");
			}
		}
	}

	private static Transform Workshop()
	{
		if (workshop != null)
		{
			return workshop;
		}

		// HideAndDontSave keeps the workshop out of the hierarchy and out of saved scenes;
		// DontDestroyOnLoad keeps it, and the cache, across scene loads.
		var host = new GameObject("SharePermissions Menu Kit Workshop")
		{
			hideFlags = HideFlags.HideAndDontSave
		};
		host.SetActive(false);
		UnityEngine.Object.DontDestroyOnLoad(host);
		return workshop = host.transform;
	}

	#region Shared

	// Points the game's buttons and hovers under root at the page and scroll
	// box they now sit in.
	internal static void Rehome(Component root)
	{
		// Both lookups start at root itself and walk up, so Rehome has to be called after the
		// element is placed under its page.
		var page = root.GetComponentInParent<MenuPage>();
		var box = root.GetComponentInParent<MenuScrollBox>();

		foreach (var button in root.GetComponentsInChildren<MenuButton>(true))
		{
			button.parentPage = page;
			button.menuScrollBox = box;
		}

		foreach (var hover in root.GetComponentsInChildren<MenuElementHover>(true))
		{
			hover.menuScrollBox = box;
		}
	}

	// Replaces every click listener of the button with the given action.
	internal static void Rewire(Button button, Action onClick)
	{
		// A fresh event drops the persistent listeners copied from the template, which
		// RemoveAllListeners would leave in place.
		button.onClick = new Button.ButtonClickedEvent();
		button.onClick.AddListener(() => onClick());
	}

	// Calls the game's own method; when it is missing, sets the page's
	// canvas group instead.
	internal static void SetInteractable(MenuPage page, bool interactable)
	{
		// The lookup runs only once, even when it finds nothing, so a missing method costs nothing
		// on later calls.
		if (!setInteractableResolved)
		{
			setInteractableResolved = true;
			setInteractable = typeof(MenuPage).GetMethod("SetInteractable", AnyInstance, null, new[] { typeof(bool) }, null);
		}

		if (setInteractable is not null)
		{
			setInteractable.Invoke(page, new object[] { interactable });
			return;
		}

		var group = page.GetComponent<CanvasGroup>();
		if (group != null)
		{
			// Both flags change together, so a non-interactable page also stops catching clicks.
			group.blocksRaycasts = group.interactable = interactable;
		}
	}

	// Members of the game read and written by reflection.
	private static readonly FieldInfo PriorityField = typeof(MenuPage).GetField("interactionPriority", AnyInstance);
	private static readonly PropertyInfo InteractableProperty = typeof(MenuPage).GetProperty("isInteractable", AnyInstance);
	private static readonly MethodInfo HighestPriorityMethod = typeof(MenuManager).GetMethod("HighestOpenPriority", AnyInstance, null, System.Type.EmptyTypes, null);

	/// <summary>
	/// When the field is not found, the call does nothing.
	/// </summary>
	internal static void SetPriority(MenuPage page, int priority) => PriorityField?.SetValue(page, priority);

	/// <summary>
	/// Returns 0 when the method is missing or gives back no int.
	/// </summary>
	internal static int HighestOpenPriority(MenuManager menu)
		=> HighestPriorityMethod?.Invoke(menu, null) is int priority ? priority : 0;

	// The game's own answer; true when the property cannot be read.
	internal static bool IsInteractable(MenuPage page) => !(InteractableProperty?.GetValue(page) is bool value) || value;

	#endregion

	// The kit's pages, keyed by the game's page they are built on.
	internal static readonly Dictionary<MenuPage, KitPopupPage> Pages = new Dictionary<MenuPage, KitPopupPage>();

	/// <summary>
	/// A linear search through all pages; returns null for a null box or a box owned by no kit
	/// page.
	/// </summary>
	internal static KitPopupPage PageOf(MenuScrollBox box)
	{
		if (box == null)
		{
			return null;
		}

		foreach (var page in Pages.Values)
		{
			if (page != null && page.menuScrollBox == box)
			{
				return page;
			}
		}

		return null;
	}
}
