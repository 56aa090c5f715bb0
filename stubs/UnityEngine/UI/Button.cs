// Stand-in for UnityEngine.UI.Button: a control whose onClick event the game's menu code invokes
// when the button is pressed.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Button : EventSystems.UIBehaviour
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }
    }
}
