// Stand-in for UnityEngine.Animator and its controller: nothing is animated; parameters, states, set values and the played state are kept.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType
    {
        Bool = 4,
        Trigger = 9
    }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; }
    }

    /// <summary>An animator controller: its parameters and its states (one layer), as the scene that uses it declares them.</summary>
    public class RuntimeAnimatorController : Object
    {
        internal readonly AnimatorControllerParameter[] m_Parameters;
        internal readonly HashSet<int> m_States = new HashSet<int>();

        public RuntimeAnimatorController(AnimatorControllerParameter[] parameters, params string[] states)
        {
            m_Parameters = parameters ?? new AnimatorControllerParameter[0];
            foreach (string state in states) m_States.Add(Animator.StringToHash(state));
        }
    }

    public class Animator : Behaviour
    {
        private static uint[] s_Crc;

        private RuntimeAnimatorController m_Controller;
        private readonly Dictionary<int, bool> m_Values = new Dictionary<int, bool>();
        [NonSerialized] private int m_StateHash;

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => m_Controller;
            set
            {
                m_Controller = value;
                m_Values.Clear();
                m_StateHash = 0;
            }
        }

        public AnimatorControllerParameter[] parameters
            => m_Controller != null ? (AnimatorControllerParameter[])m_Controller.m_Parameters.Clone() : new AnimatorControllerParameter[0];

        public void SetBool(string name, bool value) => Set(StringToHash(name), AnimatorControllerParameterType.Bool, value);

        public void SetBool(int id, bool value) => Set(id, AnimatorControllerParameterType.Bool, value);

        /// <summary>
        /// The trigger stays set, since nothing here consumes it; in Unity a transition that uses
        /// it resets it.
        /// </summary>
        public void SetTrigger(string name) => Set(StringToHash(name), AnimatorControllerParameterType.Trigger, true);

        /// <summary>Sets a parameter the controller has with that type; Unity ignores the others.</summary>
        private void Set(int id, AnimatorControllerParameterType type, bool value)
        {
            if (m_Controller == null) return;
            foreach (AnimatorControllerParameter parameter in m_Controller.m_Parameters)
            {
                // A missing or mistyped parameter is skipped silently, where Unity also logs a
                // warning.
                if (parameter.nameHash == id && parameter.type == type) m_Values[id] = value;
            }
        }

        public bool HasState(int layerIndex, int stateID) => m_Controller != null && layerIndex == 0 && m_Controller.m_States.Contains(stateID);

        public void Play(string stateName) => Play(StringToHash(stateName), -1, float.NegativeInfinity);

        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            // An unknown state is ignored without the warning Unity logs, and layer and
            // normalizedTime are not used.
            if (m_Controller != null && m_Controller.m_States.Contains(stateNameHash)) m_StateHash = stateNameHash;
        }

        /// <summary>The CRC-32 of the name's UTF-8 bytes, as Unity hashes state and parameter names.</summary>
        public static int StringToHash(string name)
        {
            if (s_Crc == null)
            {
                var table = new uint[256];
                for (uint i = 0; i < 256; i++)
                {
                    uint c = i;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    table[i] = c;
                }
                s_Crc = table;
            }
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? string.Empty)) crc = s_Crc[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return (int)~crc;
        }
    }
}
