// Stand-in for UnityEngine.Localization.LocalizedString: a table and entry reference resolved in the selected locale, refreshed when it changes.
using System;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

namespace UnityEngine.Localization
{
    [Serializable]
    public class LocalizedString
    {
        private TableReference m_TableReference;
        private TableEntryReference m_TableEntryReference;
        private ChangeHandler m_StringChanged;

        public delegate void ChangeHandler(string value);

        public LocalizedString()
        {
        }

        /// <summary>What a scene file sets: the table and the entry key.</summary>
        public LocalizedString(TableReference tableReference, TableEntryReference entryReference)
        {
            m_TableReference = tableReference;
            m_TableEntryReference = entryReference;
        }

        public TableReference TableReference => m_TableReference;

        public TableEntryReference TableEntryReference => m_TableEntryReference;

        public bool IsEmpty => m_TableReference.IsEmpty || m_TableEntryReference.IsEmpty;

        /// <summary>A new handler gets the current string at once, and every handler gets it again when the selected locale changes.</summary>
        public event ChangeHandler StringChanged
        {
            add
            {
                if (m_StringChanged == null) LocalizationSettings.SelectedLocaleChanged += OnSelectedLocaleChanged;
                m_StringChanged += value;
                value(GetLocalizedString());
            }
            remove
            {
                m_StringChanged -= value;
                if (m_StringChanged == null) LocalizationSettings.SelectedLocaleChanged -= OnSelectedLocaleChanged;
            }
        }

        public string GetLocalizedString() => LocalizationSettings.StringDatabase.GetLocalizedString(m_TableReference, m_TableEntryReference);

        public void RefreshString() => m_StringChanged?.Invoke(GetLocalizedString());

        private void OnSelectedLocaleChanged(Locale locale) => RefreshString();
    }
}
