// Stands in for the engine's player loop, which the real engine runs itself: the clock, Start, the
// fixed steps (FixedUpdate then the body integration), Update, the animators' IK pass
// (OnAnimatorIK), LateUpdate and end-of-frame destruction; plus a scene reset between tests.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace StandIn
{
    /// <summary>Driver of the stand-in engine: example and tests call Step once per frame and Reset between tests.</summary>
    public static class Frames
    {
        static readonly Type[] _ikParameters = { typeof(int) };
        static double _fixedBacklog;

        /// <summary>Exceptions thrown by message methods (logged and swallowed, as the engine does); tests assert on them.</summary>
        public static IReadOnlyList<Exception> Errors => Scene.Errors;

        /// <summary>
        /// One frame of <paramref name="dt"/> seconds: clock, Start of scripts not yet started, as many fixed
        /// steps as the elapsed time holds (FixedUpdate, then bodies move), Update, the IK pass of every active
        /// Animator (OnAnimatorIK(layer) on the scripts of its object, per layer), LateUpdate, then objects
        /// passed to Object.Destroy are destroyed.
        /// </summary>
        public static void Step(float dt = 0.02f)
        {
            Time._deltaTime = dt;
            Time._time += dt;
            Time._realtime += dt;
            Time.frameCount++;

            MonoBehaviour[] scripts = Scene.Behaviours.ToArray();
            foreach (MonoBehaviour mb in scripts)
                if (mb._live && !mb._started && !mb._destroyed) { mb._started = true; Scene.Send(mb, "Start"); }

            _fixedBacklog += dt;
            float fixedDt = Time.fixedDeltaTime;
            while (_fixedBacklog >= fixedDt - 1e-6)
            {
                _fixedBacklog -= fixedDt;
                Time._fixedTime += fixedDt;
                Time._inFixedStep = true;
                try
                {
                    Broadcast("FixedUpdate");
                    MoveBodies(fixedDt);
                }
                finally { Time._inFixedStep = false; }
            }

            Broadcast("Update");
            AnimatorIK();
            Broadcast("LateUpdate");
            Scene.FlushDestroy();
        }

        /// <summary>Destroys every object (OnDisable/OnDestroy run) and rewinds the clock and engine settings.</summary>
        public static void Reset()
        {
            Scene.Clear();
            Time._deltaTime = 0.02f;
            Time._time = Time._fixedTime = Time._realtime = 0f;
            Time.frameCount = 0;
            Time.fixedDeltaTime = 0.02f;
            _fixedBacklog = 0;
            Physics.gravity = new Vector3(0f, -9.81f, 0f);
            Physics.queriesHitTriggers = true;
            Application.isBatchMode = false;
            Shader.Missing.Clear();
        }

        /// <summary>Runs pending Object.Destroy calls now (the end of a frame does this anyway).</summary>
        public static void FlushDestroyed() => Scene.FlushDestroy();

        /// <summary>Calls a message on each started, enabled script of an active object, in creation order.</summary>
        static void Broadcast(string message)
        {
            foreach (MonoBehaviour mb in Scene.Behaviours.ToArray())
                if (mb._live && mb._started && !mb._destroyed) Scene.Send(mb, message);
        }

        static void AnimatorIK()
        {
            foreach (Animator animator in Scene.Animators.ToArray())
            {
                if (animator._destroyed || !animator.isActiveAndEnabled) continue;
                animator.BeginIKPass();
                for (int layer = 0; layer < animator.layerCount; layer++)
                    foreach (MonoBehaviour mb in animator.GetComponents<MonoBehaviour>())
                        if (mb._live && mb._started && !mb._destroyed) Scene.Send(mb, "OnAnimatorIK", _ikParameters, new object[] { layer });
                if (!animator._destroyed) animator.EndIKPass();
            }
        }

        /// <summary>
        /// The physics step: non-kinematic bodies of active objects gain gravity (if useGravity) and move by their
        /// velocity. A body whose position a script wrote since the last step stays where it was put.
        /// There is no collision solving; the game's walking and the mod's climbing do their own checks.
        /// </summary>
        static void MoveBodies(float dt)
        {
            foreach (Rigidbody body in Scene.Bodies.ToArray())
            {
                bool placed = body._placed;
                body._placed = false;
                if (body._destroyed || body.isKinematic || !body.gameObject.activeInHierarchy || placed) continue;
                Vector3 v = body.linearVelocity;
                if (body.useGravity) v += Physics.gravity * dt;
                body.linearVelocity = v;
                body.transform.position += v * dt;
            }
        }
    }
}
