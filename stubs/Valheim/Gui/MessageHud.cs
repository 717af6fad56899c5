// Stand-in for Valheim's MessageHud: the messages shown to the player are kept, not drawn, written from the plug-in's
// calls.
using System.Collections.Generic;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    // Stand-in only: one message as it was shown.
    public sealed class ShownMessage
    {
        public MessageType Type;
        public string Text;
        public int Amount;
        public Sprite Icon;

        public override string ToString()
        {
            return Type + ": " + Text;
        }
    }

    public static MessageHud instance;

    // Stand-in only: every message shown, oldest first.
    public readonly List<ShownMessage> m_shown = new List<ShownMessage>();

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        m_shown.Add(new ShownMessage { Type = type, Text = Localization.instance.Localize(text), Amount = amount, Icon = icon });
    }
}
