// Stand-in for the Spine runtime (not served as a package), written from the game's calls.
using System;
using System.Collections.Generic;

namespace Spine
{
    public class AnimationStateData
    {
        internal SkeletonData skeletonData;

        public AnimationStateData(SkeletonData skeletonData)
        {
            this.skeletonData = skeletonData;
        }
    }

    /// <summary>
    /// Time is kept as the game leaves it: Update adds any delta, negative too, and neither end
    /// clamps it, so the game can test Time &gt;= Animation.Duration or Time &lt;= 0. Only the
    /// pose wraps a looping animation.
    /// </summary>
    public class AnimationState
    {
        private AnimationStateData data;
        private bool loop;

        public Animation Animation { get; private set; }
        public float Time { get; set; }

        public AnimationState(AnimationStateData data)
        {
            this.data = data;
        }

        /// <summary>
        /// Restarts at time 0. A missing animation is a content error and throws.
        /// </summary>
        public void SetAnimation(String animationName, bool loop)
        {
            Animation animation;
            if (!data.skeletonData.animations.TryGetValue(animationName, out animation))
            {
                throw new ArgumentException("Animation not found: " + animationName);
            }
            Animation = animation;
            this.loop = loop;
            Time = 0;
        }

        public void Update(float delta)
        {
            Time += delta;
        }

        public void Apply(Skeleton skeleton)
        {
            Animation.Apply(skeleton, Time, loop);
        }
    }

    public class Animation
    {
        private List<Timeline> timelines;

        public float Duration { get; private set; }

        internal Animation(List<Timeline> timelines, float duration)
        {
            this.timelines = timelines;
            Duration = duration;
        }

        /// <summary>
        /// Poses only the bones the animation keys; the others keep what they had.
        /// </summary>
        internal void Apply(Skeleton skeleton, float time, bool loop)
        {
            if (loop && Duration > 0)
            {
                time %= Duration;
                if (time < 0) time += Duration;
            }
            foreach (Timeline timeline in timelines)
            {
                timeline.Apply(skeleton.bones[timeline.boneIndex], time);
            }
        }

        /// <summary>
        /// Keys of one bone: "rotate" (angle in xs), "translate" or "scale", relative to the bind
        /// pose (added, or multiplied for scale), linear between keys and held before the first
        /// and after the last.
        /// </summary>
        internal class Timeline
        {
            internal int boneIndex;
            internal String type;
            internal float[] times, xs, ys;

            internal void Apply(Bone bone, float time)
            {
                int i = 0;
                while (i < times.Length - 1 && times[i + 1] <= time) i++;
                float x = xs[i], y = ys[i];
                if (i < times.Length - 1 && time > times[i])
                {
                    float alpha = (time - times[i]) / (times[i + 1] - times[i]);
                    x += (xs[i + 1] - x) * alpha;
                    y += (ys[i + 1] - y) * alpha;
                }
                if (type == "rotate")
                {
                    bone.Rotation = bone.data.Rotation + x;
                }
                else if (type == "translate")
                {
                    bone.X = bone.data.X + x;
                    bone.Y = bone.data.Y + y;
                }
                else
                {
                    bone.ScaleX = bone.data.ScaleX * x;
                    bone.ScaleY = bone.data.ScaleY * y;
                }
            }
        }
    }
}
