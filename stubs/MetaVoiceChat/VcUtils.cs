// Stand-in for Meta Voice Chat's utilities (MetaVoiceChat.Utils): a serializable value that reports its changes.
using System;
using System.Collections.Generic;

namespace MetaVoiceChat.Utils
{
    [Serializable]
    public partial class MetaSerializableReactiveProperty<T>
    {
        [UnityEngine.SerializeField] private T value;

        /// <summary>Raised with the new value whenever Value changes.</summary>
        public event Action<T> OnValueChanged;

        public MetaSerializableReactiveProperty() { }

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                OnValueChanged?.Invoke(value);
            }
        }

        public override string ToString() => value?.ToString() ?? "";
    }
}
