/*
 * Holds one bat contact: collider struck, contact point, surface normal, Saturated flag.
 */
using UnityEngine;

namespace BonkTogether {
    internal struct BatImpact {
        public Collider Collider;
        public Vector3 Point;
        public Vector3 Normal;
        public bool Saturated;
    }
}
