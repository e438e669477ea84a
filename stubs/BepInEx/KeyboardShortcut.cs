// Stand-in for the mod loader's key setting (BepInEx.Configuration.KeyboardShortcut): a main key plus modifiers, read through the engine's Input.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        // The main key first, then the modifiers (distinct, in KeyCode order); null for Empty.
        private readonly KeyCode[] _allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) : this(new[] { mainKey }.Concat(modifiers).ToArray())
        {
            if (mainKey == KeyCode.None && modifiers.Length > 0)
                throw new ArgumentException("Can't set mainKey to KeyCode.None if there are any modifiers");
        }

        private KeyboardShortcut(KeyCode[] keys)
        {
            _allKeys = keys.Length == 0 || keys[0] == KeyCode.None
                ? new[] { KeyCode.None }
                : new[] { keys[0] }.Concat(keys.Skip(1).Distinct().Where(k => k != keys[0]).OrderBy(k => (int)k)).ToArray();
        }

        public KeyCode MainKey => _allKeys != null && _allKeys.Length > 0 ? _allKeys[0] : KeyCode.None;

        public IEnumerable<KeyCode> Modifiers => _allKeys?.Skip(1) ?? Enumerable.Empty<KeyCode>();

        /// <summary>Reads "U" or "G + LeftShift"; an unreadable text gives Empty.</summary>
        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                var keys = str.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => (KeyCode)Enum.Parse(typeof(KeyCode), x)).ToArray();
                return new KeyboardShortcut(keys);
            }
            catch (SystemException e)
            {
                ConfigFile.Log.LogError("Failed to read keybind from settings: " + e.Message);
                return Empty;
            }
        }

        public string Serialize() => _allKeys == null ? string.Empty : string.Join(" + ", _allKeys.Select(k => k.ToString()));

        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && ModifiersHeld();
        public bool IsUp() => MainKey != KeyCode.None && Input.GetKeyUp(MainKey) && ModifiersHeld();

        /// <summary>
        /// Only the listed modifiers are checked here. BepInEx also requires that no other modifier
        /// key, such as an unlisted Shift or Ctrl, is held, so extra modifiers do not block a match
        /// in this stub.
        /// </summary>
        private bool ModifiersHeld() => Modifiers.All(k => Input.GetKey(k));

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : Serialize();

        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);
        public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (h, k) => h * 31 + (int)k);
    }
}
