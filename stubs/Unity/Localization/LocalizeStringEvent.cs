// Stand-in for Unity's Localization package: LocalizeStringEvent, the component that passes a LocalizedString's text
// to its OnUpdateString event while it is enabled.
using System;
using UnityEngine.Events;

namespace UnityEngine.Localization.Events
{
    [Serializable]
    public class UnityEventString : UnityEvent<string> { }
}

namespace UnityEngine.Localization.Components
{
    using UnityEngine.Localization.Events;

    public class LocalizeStringEvent : MonoBehaviour
    {
        [SerializeField] private LocalizedString m_StringReference = new LocalizedString();
        [SerializeField] private UnityEventString m_UpdateString = new UnityEventString();

        [NonSerialized] private LocalizedString registered;

        public LocalizedString StringReference
        {
            get => m_StringReference;
            set
            {
                ClearChangeHandler();
                m_StringReference = value;
                if (isActiveAndEnabled) RegisterChangeHandler();
            }
        }

        public UnityEventString OnUpdateString
        {
            get => m_UpdateString;
            set => m_UpdateString = value;
        }

        public void RefreshString() => m_StringReference?.RefreshString();

        protected virtual void OnEnable() => RegisterChangeHandler();

        protected virtual void OnDisable() => ClearChangeHandler();

        protected virtual void UpdateString(string value) => m_UpdateString?.Invoke(value);

        private void RegisterChangeHandler()
        {
            if (m_StringReference == null || registered != null) return;
            registered = m_StringReference;
            registered.StringChanged += UpdateString;
        }

        private void ClearChangeHandler()
        {
            if (registered == null) return;
            registered.StringChanged -= UpdateString;
            registered = null;
        }
    }
}
