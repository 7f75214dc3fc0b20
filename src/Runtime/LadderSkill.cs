/*
 * Registers a climbing skill through Jotunn's SkillManager, caches the player's level for a
 * quarter second, and raises the skill in capped steps. Register does nothing once Type is set. If
 * registration fails, Type stays None and the other members return zero or do nothing. Raise and
 * Forget set the cache age to infinity, which forces the next LearnedLevel call to read the skills
 * again.
 */
using System;
using Jotunn.Configs;
using Jotunn.Managers;
using RenroNor.Diagnostics;
using RenroNor.ConcernedLadders.Domain;
using UnityEngine;

namespace RenroNor.ConcernedLadders.Runtime
{
    internal sealed class LadderSkill
    {
        internal const string Identifier = "com.renronor.valheim.concernedladders.climbing";
        private readonly Action<string> _log;
        /// <summary>
        /// The age starts infinite so the first LearnedLevel call always scans the skill list.
        /// </summary>
        private Player _levelOwner; private float _level; private float _levelAge = float.PositiveInfinity;

        internal LadderSkill(Action<string> log) { _log = log; }

        internal Skills.SkillType Type { get; private set; }
        /// <summary>
        /// None marks a skill that was never registered, or whose registration failed.
        /// </summary>
        internal bool Ready { get { return Type != Skills.SkillType.None; } }

        internal void Register()
        {
            if (Ready) return;
            try
            {
                Type = SkillManager.Instance.AddSkill(new SkillConfig
                {
                    Identifier = Identifier,
                    Name = "$cl_skill_climbing",
                    Description = "$cl_skill_climbing_description",
                    Icon = CreateIcon(),
                    IncreaseStep = 1f
                });
                // AddSkill can return without throwing yet give no type, and this case is logged
                // separately from an exception.
                if (!Ready) _log("Climbing skill registration returned no skill type; climbing works without skill progress.");
            }
            catch (Exception exception)
            {
                Type = Skills.SkillType.None;
                _log("Climbing skill registration failed (" + SafeFailure.Brief(exception)
                    + "); climbing works without skill progress.");
            }
        }

        internal float LearnedLevel(Player player, float delta)
        {
            if (!Ready || player == null) return 0f;
            // The level is re-read from the player's skills at most every quarter second.
            _levelAge += ClimbPolicy.Finite(delta) && delta > 0f ? delta : 0f;
            if (ReferenceEquals(player, _levelOwner) && _levelAge < 0.25f) return _level;
            // A different player, or an expired age, resets the cache. The level stays 0 if the
            // skill is absent or its value is not finite.
            _levelOwner = player; _levelAge = 0f; _level = 0f;
            Skills skills = player.GetSkills();
            // The owner and age are already reset here, so a player without Skills keeps returning
            // 0 from the cache for a quarter second.
            if (skills == null) return 0f;
            foreach (Skills.Skill skill in skills.GetSkillList())
            {
                if (skill != null && skill.m_info != null && skill.m_info.m_skill == Type)
                {
                    _level = ClimbPolicy.Finite(skill.m_level) ? skill.m_level : 0f;
                    break;
                }
            }
            return _level;
        }

        internal void Raise(Player player, int metres)
        {
            if (!Ready || player == null || metres <= 0) return;
            // Each call applies at most four raises of 0.25. Example: 10 metres gives 4 raises, a
            // total of 1.0 passed to RaiseSkill.
            int steps = Math.Min(metres, 4);
            for (int i = 0; i < steps; i++) player.RaiseSkill(Type, 0.25f);
            _levelAge = float.PositiveInfinity;
        }

        internal void Forget()
        {
            _levelOwner = null; _levelAge = float.PositiveInfinity;
        }

        // The skill icon is drawn in code: two rails, four rungs and an arrow above.
        private static Sprite CreateIcon()
        {
            const int size = 64;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "cl_skill_climbing_icon" };
            Color empty = new Color(0f, 0f, 0f, 0f);
            Color wood = new Color(0.93f, 0.83f, 0.62f, 1f);
            Color edge = new Color(0.20f, 0.13f, 0.07f, 1f);
            Color[] pixels = new Color[size * size];
            Action<int, int, int, int, Color> box = delegate(int x0, int y0, int x1, int y1, Color colour)
            {
                for (int y = Math.Max(0, y0); y <= Math.Min(size - 1, y1); y++)
                    for (int x = Math.Max(0, x0); x <= Math.Min(size - 1, x1); x++) pixels[y * size + x] = colour;
            };
            Action<int, int, int, int> outlined = delegate(int x0, int y0, int x1, int y1)
            {
                box(x0 - 2, y0 - 2, x1 + 2, y1 + 2, edge);
                box(x0, y0, x1, y1, wood);
            };
            for (int i = 0; i < pixels.Length; i++) pixels[i] = empty;
            outlined(14, 4, 20, 50); outlined(43, 4, 49, 50);
            for (int i = 0; i < 4; i++) { int y = 9 + i * 11; outlined(21, y, 42, y + 3); }
            for (int i = 0; i < 9; i++) box(31 - i - 2, 60 - i / 2 - 1, 32 + i + 2, 60 - i / 2 + 1, edge);
            for (int i = 0; i < 8; i++) box(31 - i, 60 - i / 2, 32 + i, 60 - i / 2, wood);
            texture.SetPixels(pixels); texture.Apply(false, false);
            return Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
        }
    }
}
