using System;
using System.Collections.Generic;

namespace SharePermissions.Players
{
    // The severity prefix of a free-text note: one leading "#code " token in the text.
    internal static class NoteTagsCore
    {
        // The control's entries, in order. Only these codes parse as tags.
        internal static readonly NoteTag[] Offered =
        {
            NoteTag.Warning,
            NoteTag.Griefer,
            NoteTag.Cheater,
            NoteTag.Toxic,
            NoteTag.Good,
        };

        // The code written after `#`. Lower-case ASCII, stable: it is the format.
        internal static string Code(NoteTag tag)
        {
            switch (tag)
            {
                case NoteTag.Good:    return "good";
                case NoteTag.Warning: return "warning";
                case NoteTag.Toxic:   return "toxic";
                case NoteTag.Griefer: return "griefer";
                case NoteTag.Cheater: return "cheater";
                default:              return "";
            }
        }

        private static NoteTag FromCode(string code)
        {
            foreach (NoteTag tag in Offered)
                if (string.Equals(Code(tag), code, StringComparison.OrdinalIgnoreCase)) return tag;
            return NoteTag.None;
        }

        // Splits the tag off. Returns None - and leaves the text untouched - when the text
        // does not carry one, or carries a code this version does not know: an unknown `#word`
        // is ordinary note text, not a tag to strip and lose.
        internal static NoteTag Split(string text, out string body)
        {
            body = text ?? "";
            // Needs a '#' and at least one more character; "#" on its own is text.
            if (body.Length < 2 || body[0] != '#') return NoteTag.None;
            int space = body.IndexOf(' ');
            // Example: "#toxic spam" gives the code "toxic"; "#good" with no space uses the rest
            // of the text as the code.
            string code = space < 0 ? body.Substring(1) : body.Substring(1, space - 1);
            NoteTag tag = FromCode(code);
            if (tag == NoteTag.None) return NoteTag.None;
            // A tag with nothing after it leaves an empty body, and spaces after the tag are
            // trimmed.
            body = space < 0 ? "" : body.Substring(space + 1).TrimStart();
            return tag;
        }

        // The text as it is stored: tag token first, then the note.
        internal static string Compose(NoteTag tag, string body)
        {
            string b = (body ?? "").Trim();
            if (tag == NoteTag.None) return b;
            // The tag is always written in lower case, while Split accepts any case, so the text
            // round-trips through Split.
            return b.Length == 0 ? "#" + Code(tag) : "#" + Code(tag) + " " + b;
        }

        // The most serious tag among the target's notes; None when none of them is tagged.
        internal static NoteTag MostSerious(IEnumerable<PlayerNote> notes)
        {
            NoteTag max = NoteTag.None;
            foreach (PlayerNote n in notes)
            {
                NoteTag t = Split(n.Text, out _);
                // Relies on the NoteTag values being ordered by how serious they are, with None
                // lowest.
                if (t > max) max = t;
            }
            return max;
        }
    }
}
