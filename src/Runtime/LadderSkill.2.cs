/*
 * Registers a climbing skill through Jotunn's SkillManager, reads the player's level with a
 * short-lived cache, and raises the skill as metres are climbed. If registration yields skill type
 * 0, Ready stays false. Then LearnedLevel returns 0 and Raise does nothing, so climbing works
 * without progress. The cached level is tied to one player reference. It is read again after 0.25
 * seconds of accumulated delta, for a different player, or after Raise or Forget mark it stale.
 */
using System;
using UnityEngine;
using Skills = global::Skills;

namespace RenroNor.ConcernedLadders.Runtime
{
    /// <summary>
    /// The climbing skill. Isolated so the host class stays about climbing and failures are
    /// localized.
    /// </summary>
    internal sealed class LadderSkill
    {
        private readonly Action<string> _log;
        private Player _levelOwner;
        private float _level;
        /// <summary>
        /// Starting at infinity forces a real skill lookup on the first call.
        /// </summary>
        private float _levelAge = float.PositiveInfinity;

        internal const string Identifier = "com.renronor.valheim.concernedladders.climbing";
        internal Skills.SkillType Type { get; private set; }
        /// <summary>
        /// Skill type 0 means that no skill is registered.
        /// </summary>
        internal bool Ready => Type != 0;

        internal LadderSkill(Action<string> log) { _log = log; }

        /// <summary>
        /// Once Ready is true, further calls return at once. After a failure, Type stays 0, so a
        /// later call tries the registration again.
        /// </summary>
        internal void Register()
        {
            if (Ready) return;
            try
            {
                Type = Jotunn.Managers.SkillManager.Instance.AddSkill(new Jotunn.Configs.SkillConfig
                {
                    Identifier = Identifier,
                    Name = "$cl_skill_climbing",
                    Description = "$cl_skill_climbing_description",
                    Icon = CreateIcon(),
                    IncreaseStep = 1f,
                });
                if (!Ready)
                    _log("Climbing skill registration returned no skill type; climbing works without " +
                        "skill progress.");
            }
            catch (Exception error)
            {
                Type = 0;
                _log("Climbing skill registration failed (" +
                     RenroNor.Diagnostics.SafeFailure.Brief(error) +
                     "); climbing works without skill progress.");
            }
        }

        /// <summary>
        /// Only finite, positive deltas add to the age. With deltas of 0.1, the calls after a
        /// lookup see ages 0.1 and 0.2 and return the cache, and the call that reaches 0.3 reads
        /// the skill list again.
        /// </summary>
        internal float LearnedLevel(Player player, float delta)
        {
            if (!Ready || player == null) return 0.0f;
            _levelAge += RenroNor.ConcernedLadders.Domain.ClimbPolicy.Finite(delta) && delta > 0f
                ? delta
                : 0f;
            if (ReferenceEquals(player, _levelOwner) && _levelAge < 0.25f) return _level;
            _levelOwner = player;
            _levelAge = 0f;
            // The level is reset before the search, so a player without the skill, or with no
            // skill list, yields 0.
            _level = 0.0f;
            var skills = player.GetSkills();
            if (skills == null) return 0.0f;
            // The first entry whose type matches is used. A level that is not finite is stored as
            // 0.
            foreach (var owned in skills.GetSkillList())
            {
                if (owned?.m_info != null && owned.m_info.m_skill == Type)
                {
                    _level = RenroNor.ConcernedLadders.Domain.ClimbPolicy.Finite(owned.m_level)
                        ? owned.m_level
                        : 0f;
                    break;
                }
            }
            return _level;
        }

        /// <summary>
        /// Each call raises the skill at most four times by 0.25, so 10 metres raise it by 1.0 in
        /// total, the same as 4 metres. The cache is then marked stale so the next read sees the
        /// new level.
        /// </summary>
        internal void Raise(Player player, int metres)
        {
            if (!Ready || player == null || metres <= 0) return;
            for (int i = 0; i < Math.Min(metres, 4); i++) player.RaiseSkill(Type, 0.25f);
            _levelAge = float.PositiveInfinity;
        }

        /// <summary>
        /// Forget drops the cached player so the next read performs a fresh lookup.
        /// </summary>
        internal void Forget()
        {
            _levelOwner = null;
            _levelAge = float.PositiveInfinity;
        }

        /// <summary>
        /// Draws a 64×64 icon in code: two rails, four rungs and a chevron on a clear background.
        /// Each outlined box paints a dark border two pixels wide and then the wood colour inside
        /// it, and later boxes overwrite earlier ones where they overlap.
        /// </summary>
        private static Sprite CreateIcon()
        {
            const int size = 64;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.name = "cl_skill_climbing_icon";
            var clear = new Color(0f, 0f, 0f, 0f);
            var wood = new Color(0.93f, 0.83f, 0.62f, 1f);
            var edge = new Color(0.20f, 0.13f, 0.07f, 1f);
            var pixels = new Color[size * size];
            void Box(int x0, int y0, int x1, int y1, Color colour)
            {
                for (var y = Math.Max(0, y0); y <= Math.Min(size - 1, y1); y++)
                {
                    for (var x = Math.Max(0, x0); x <= Math.Min(size - 1, x1); x++)
                        pixels[y * size + x] = colour;
                }
            }
            void Outlined(int x0, int y0, int x1, int y1)
            {
                Box(x0 - 2, y0 - 2, x1 + 2, y1 + 2, edge);
                Box(x0, y0, x1, y1, wood);
            }
            // The whole array is filled with the clear colour first, so every pixel outside the
            // shapes is transparent.
            for (var i = 0; i < pixels.Length; i++) pixels[i] = clear;
            const int top = 4, bottom = 50;
            Outlined(14, top, 20, bottom);
            Outlined(43, top, 49, bottom);
            // The rungs start at rows 9, 20, 31 and 42, and each is 4 rows tall between the rails.
            for (var i = 0; i < 4; i++)
            {
                int y = 9 + i * 11;
                Outlined(21, y, 42, y + 3);
            }
            // An up-pointing chevron above the rails.
            for (var row = 0; row < 9; row++)
            {
                // Integer division lifts the chevron one row for every two rows of widening, from
                // y 60 down to 56. SetPixels row 0 is the bottom, so these rows lie above the
                // rails, which end at row 50.
                int y = 60 - row / 2;
                Box(31 - row - 2, y - 1, 32 + row + 2, y + 1, edge);
            }
            for (var row = 0; row < 8; row++)
            {
                int y = 60 - row / 2;
                Box(31 - row, y, 32 + row, y, wood);
            }
            texture.SetPixels(pixels);
            // The texture is applied without mipmaps, and its pixels stay readable.
            texture.Apply(false, false);
            // The sprite's pivot is at its centre, at 100 pixels per unit.
            return Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
        }
    }
}
