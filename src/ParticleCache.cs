/*
 * Pools Particle objects so that none is allocated after construction. Every particle is created
 * up front in a free queue. GetNextParticle moves one into the Particles list of live particles,
 * and ReleaseParticle or Reset moves them back.
 */
using System.Collections.Generic;

namespace GameProject1
{
    public class ParticleCache
    {
        public List<Particle> Particles;
        Queue<Particle> freeParticles;

        public int TotalCount { get { return Particles.Count; } }
        public int FreeCount { get { return freeParticles.Count; } }
        public int UsedCount { get { return TotalCount - FreeCount; } }

        public ParticleCache(int count)
        {
            // For a count of zero or less, the constructor returns before creating either
            // collection, so both stay null.
            if (count <= 0)
                return;

            Particles = new List<Particle>(count);

            freeParticles = new Queue<Particle>(count);
            for (int i = 0; i < count; i++)
            {
                freeParticles.Enqueue(new Particle());
            }
        }

        public void Reset()
        {
            for (int i = 0; i < Particles.Count; ++i)
            {
                freeParticles.Enqueue(Particles[i]);
            }

            Particles.Clear();
        }

        public Particle GetNextParticle()
        {
            if (freeParticles.Count > 0)
            {
                Particle p = freeParticles.Dequeue();
                Particles.Add(p);
                return p;
            }

            // Returns null once every particle is in use, because the pool never grows.
            return null;
        }

        /// <summary>
        /// The index must be the particle's position in Particles, and this is not checked;
        /// RemoveAt shifts later entries down by one.
        /// </summary>
        public void ReleaseParticle(Particle particle, int index)
        {
            Particles.RemoveAt(index);
            freeParticles.Enqueue(particle);
        }
    }
}
