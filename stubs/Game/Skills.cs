// Stand-in for the game's skills (Skills, Skill, SkillDef, SkillType) and status-effect manager
// (SEMan). Rule here: raising a skill by an amount adds amount * the skill's increase step to
// its level, capped at 100; the skill factor is level / 100. No status effects are modelled.
using System.Collections.Generic;
using UnityEngine;

/// <summary>A character's skill levels, one Skill per type, created on first use.</summary>
public class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Jump = 100 }

    /// <summary>What a skill is: its type, description, icon and how fast it grows.</summary>
    public class SkillDef
    {
        public SkillType m_skill;
        public string m_description = "";
        public Sprite m_icon;
        public float m_increseStep = 1f;
    }

    /// <summary>One skill's progress.</summary>
    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public Skill(SkillDef info) { m_info = info; }
    }

    public const float MaxLevel = 100f;
    /// <summary>Definitions registered by mods (Jotunn's SkillManager) for every character.</summary>
    internal static readonly List<SkillDef> s_registered = new List<SkillDef>();

    public List<SkillDef> m_skills = new List<SkillDef>();
    private readonly Dictionary<SkillType, Skill> _skillData = new Dictionary<SkillType, Skill>();

    internal Skill GetSkill(SkillType type)
    {
        if (_skillData.TryGetValue(type, out Skill skill)) return skill;
        SkillDef def = m_skills.Find(d => d.m_skill == type) ?? s_registered.Find(d => d.m_skill == type)
                       ?? new SkillDef { m_skill = type };
        return _skillData[type] = new Skill(def);
    }

    /// <summary>Adds value * the increase step to the level (the stand-in's simple rule).</summary>
    public void RaiseSkill(SkillType type, float value = 1f)
    {
        if (type == SkillType.None || !(value > 0f)) return;
        Skill skill = GetSkill(type);
        skill.m_level = Mathf.Min(MaxLevel, skill.m_level + value * skill.m_info.m_increseStep);
    }

    public float GetSkillFactor(SkillType type) =>
        type == SkillType.None ? 0f : Mathf.Clamp01(GetSkill(type).m_level / MaxLevel);

    /// <summary>The skills this character has had any dealing with.</summary>
    public List<Skill> GetSkillList() => new List<Skill>(_skillData.Values);
}

/// <summary>A character's status effects. None are modelled, so nothing is modified.</summary>
public class SEMan
{
    public SEMan(Character character) { }

    public void ApplyStatusEffectJumpMods(ref Vector3 jump) { }
    public void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir, bool minZero = true)
    {
        if (minZero && drain < 0f) drain = 0f;
    }
}
