using UnityEngine;
using TMPro;
using UnityEngine.EventSystems;
using System;
public static class SkillNodeIconEvent {
    // directly notify subscribers instead of using UnityEvent
    public static Action<SkillNodeIcon> OnSkillNodeUpgraded;
}
