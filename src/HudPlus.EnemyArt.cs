using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace RepoHudPlus
{
    public partial class HudPlus : MonoBehaviour
    {
        // PLACEHOLDER: to be written
        void BuildEnemyView() { }
        // PLACEHOLDER: to be written
        void EnsureHeartUi() { }
    }
}
