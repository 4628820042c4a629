using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace RepoHudPlus
{
    public partial class HudPlus : MonoBehaviour
    {
        // PLACEHOLDER: to be written
        void EnsureTokenSprites(int rarity) { }
    }
}

namespace RepoHudPlus
{
    // PLACEHOLDER: to be written
    internal static class TokenData
    {
        public static Vector2[][] PiecePivot;
        public static Vector2[][] PieceDir;
    }
}
