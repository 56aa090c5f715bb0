// Stand-in for the game's menu elements (Assembly-CSharp): MenuScrollBox (a scrolled list inside a
// mask, with its bar and handle), MenuElementHover (the mouse over a row), MenuSettingElement (a
// settings row), MenuTwoOptions (a setting with two option buttons and the box that slides behind
// the chosen one), AudioButtonPushToTalk (the push-to-talk setting), MenuSlider (a value moved by
// its < and > buttons), MenuSliderPointer (the mark on the bar), MenuSliderMicrophone (the
// microphone volume), MenuSliderPlayerMicGain (a player's row on the ESC page, with a volume
// slider), MenuPlayerHead (a player's head on a player row, with the icon that shows the player
// has muted their microphone), MenuElementServer (a room on the server list) and
// LocalizationChangedEvent (a text that follows the language).
using System;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public partial class MenuScrollBox : MonoBehaviour
{
    public RectTransform scroller;
    public GameObject scrollBar;
    public RectTransform scrollBarBackground;
    public RectTransform scrollHandle;
    // 1 at the top of the list, 0 at the bottom.
    public float scrollAmount = 1f;

    float scrollerStartY;

    void Start()
    {
        if (scroller != null) scrollerStartY = scroller.localPosition.y;
    }

    void Update()
    {
        if (scroller == null) return;
        var mask = scroller.parent as RectTransform;
        float overflow = mask != null ? Mathf.Max(0f, scroller.sizeDelta.y - mask.rect.height) : 0f;
        float wheel = SemiFunc.InputScrollY();
        if (overflow > 0f && wheel != 0f && IsHovered())
            scrollAmount = Mathf.Clamp01(scrollAmount + wheel * 40f / overflow);
        var position = scroller.localPosition;
        scroller.localPosition = new Vector3(position.x, scrollerStartY + (1f - scrollAmount) * overflow, position.z);
        if (scrollHandle != null && scrollBarBackground != null)
        {
            float half = scrollHandle.sizeDelta.y / 2f;
            float travel = scrollBarBackground.rect.height - 2f * half;
            var handle = scrollHandle.localPosition;
            scrollHandle.localPosition = new Vector3(handle.x, -half - (1f - scrollAmount) * travel, handle.z);
        }
    }

    bool IsHovered()
    {
        var page = GetComponentInParent<MenuPage>();
        var manager = MenuManager.instance;
        return page != null && manager != null && manager.TakesInput(page)
            && SemiFunc.UIMouseHover(page, (RectTransform)transform, name, 0f, 0f, null);
    }
}

public partial class MenuElementHover : MonoBehaviour
{
    public MenuScrollBox menuScrollBox;

    bool hovering;

    // The hover tick when the mouse comes onto the row.
    void Update()
    {
        var page = GetComponentInParent<MenuPage>();
        var manager = MenuManager.instance;
        bool was = hovering;
        hovering = page != null && manager != null && manager.TakesInput(page)
            && SemiFunc.UIMouseHover(page, (RectTransform)transform, name, 0f, 0f, menuScrollBox);
        if (hovering && !was) manager.MenuEffectHover();
    }
}

// Marks a row of a settings page; the setting it edits belongs to the row's own behaviour.
public partial class MenuSettingElement : MonoBehaviour
{
}

// Two option buttons (the first means option 1); the option box slides behind the chosen one.
public partial class MenuTwoOptions : MonoBehaviour
{
    public bool optionOne = true;
    public RectTransform optionBox;
    public Button option1Button;
    public Button option2Button;
    public event Action<bool> OnChange;

    void Awake()
    {
        if (option1Button != null) option1Button.onClick.AddListener(() => Set(true));
        if (option2Button != null) option2Button.onClick.AddListener(() => Set(false));
    }

    internal void Set(bool one)
    {
        bool changed = optionOne != one;
        optionOne = one;
        if (changed) OnChange?.Invoke(one);
    }

    void Update()
    {
        var target = optionOne ? option1Button : option2Button;
        if (optionBox != null && target != null)
            optionBox.localPosition = Vector3.Lerp(optionBox.localPosition, target.transform.localPosition, Mathf.Clamp01(20f * Time.deltaTime));
    }
}

// The push-to-talk setting (DataDirector's): option 1 turns it on.
public partial class AudioButtonPushToTalk : MonoBehaviour
{
    void Start()
    {
        var options = GetComponent<MenuTwoOptions>();
        var data = DataDirector.instance;
        if (options == null || data == null) return;
        options.Set(data.SettingValueFetch(DataDirector.Setting.PushToTalk) != 0);
        options.OnChange += on => data.SettingValueSet(DataDirector.Setting.PushToTalk, on ? 1 : 0);
    }
}

public partial class MenuSlider : MonoBehaviour
{
    public int startValue;
    public int endValue = 100;
    public int stepSize = 10;
    public int currentValue = 100;
    public TextMeshProUGUI valueText;
    public RectTransform barFill;
    public Button decrementButton;
    public Button incrementButton;
    public event Action<int> OnChange;

    void Awake()
    {
        if (decrementButton != null) decrementButton.onClick.AddListener(() => SetValue(currentValue - stepSize));
        if (incrementButton != null) incrementButton.onClick.AddListener(() => SetValue(currentValue + stepSize));
        Show();
    }

    public void SetValue(int value)
    {
        value = Mathf.Clamp(value, Mathf.Min(startValue, endValue), Mathf.Max(startValue, endValue));
        bool changed = value != currentValue;
        currentValue = value;
        Show();
        if (changed) OnChange?.Invoke(value);
    }

    internal float Fraction => endValue == startValue ? 0f : (currentValue - startValue) / (float)(endValue - startValue);

    void Show()
    {
        if (valueText != null) valueText.text = currentValue.ToString();
        if (barFill != null) barFill.localScale = new Vector3(Fraction, 1f, 1f);
    }
}

// The mark at the slider's value.
public partial class MenuSliderPointer : MonoBehaviour
{
    public MenuSlider menuSlider;
    public RectTransform bar;

    void Update()
    {
        if (menuSlider == null || bar == null) return;
        var position = transform.localPosition;
        transform.localPosition = new Vector3(bar.localPosition.x + menuSlider.Fraction * bar.rect.width, position.y, position.z);
    }
}

// The microphone volume of the audio settings (DataDirector's).
public partial class MenuSliderMicrophone : MonoBehaviour
{
    void Start()
    {
        var slider = GetComponent<MenuSlider>();
        var data = DataDirector.instance;
        if (slider == null || data == null) return;
        slider.SetValue(data.SettingValueFetch(DataDirector.Setting.MicVolume));
        slider.OnChange += value => data.SettingValueSet(DataDirector.Setting.MicVolume, value);
    }
}

// A row per other player on the ESC page: their head, their name and a volume slider.
public partial class MenuSliderPlayerMicGain : MonoBehaviour
{
    public MenuPlayerHead menuPlayerHead;
    public TextMeshProUGUI playerName;
}

public partial class MenuPlayerHead : MonoBehaviour
{
    static readonly Color MuteColor = new Color(1f, 0.2f, 0.2f, 1f);
    const float MuteSeconds = 0.25f;

    public PlayerAvatar playerAvatar;
    public Image muteIcon;
    public RectTransform muteIconTransform;
    public bool isWinnerHead;
    // The mute icon's scale over its pop-in and its pop-out.
    public AnimationCurve muteIntroCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.7f, 1.2f), new Keyframe(1f, 1f));
    public AnimationCurve muteOutroCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));

    bool muteShow;
    float muteLerp = 1f;

    void Start() => SetColor();

    // The mute icon in the mute colour.
    public void SetColor()
    {
        if (muteIcon != null) muteIcon.color = MuteColor;
    }

    // The icon pops in when the player mutes their microphone and out when they unmute it;
    // between the two the head leaves its scale alone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        bool show = playerAvatar != null && playerAvatar.voiceChat != null && playerAvatar.voiceChat.toggleMute;
        if (show != muteShow)
        {
            muteShow = show;
            muteLerp = 0f;
        }
        if (muteLerp >= 1f || muteIconTransform == null) return;
        muteLerp = Mathf.Clamp01(muteLerp + Time.unscaledDeltaTime / MuteSeconds);
        muteIconTransform.localScale = Vector3.one * (muteShow ? muteIntroCurve : muteOutroCurve).Evaluate(muteLerp);
    }
}

// A room on the server list: its name, its player count; a click on the row joins the room.
public partial class MenuElementServer : MonoBehaviour
{
    public string roomName = "";
    public RectTransform animationTransform;
    public TextMeshProUGUI textName;
    public TextMeshProUGUI textPlayers;

    void Update()
    {
        var page = GetComponentInParent<MenuPage>();
        var manager = MenuManager.instance;
        if (page == null || manager == null || !manager.TakesInput(page) || !Input.GetMouseButtonDown(0)
            || !SemiFunc.UIMouseHover(page, (RectTransform)transform, roomName, 0f, 0f, null)) return;
        manager.MenuEffectClick(MenuManager.MenuClickEffectType.Action, page);
        GetComponent<Button>().onClick.Invoke();
    }
}

// Marks a text the game sets again when the language changes; the stand-in has one language.
public partial class LocalizationChangedEvent : MonoBehaviour
{
}
