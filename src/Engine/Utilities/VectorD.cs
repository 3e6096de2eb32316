/*
 * A serializable two-component double-precision vector for math that needs more precision than
 * float. It has value arithmetic, dot product, length, normalization and perpendiculars. Operators
 * and helpers build new values, except Normalize, which changes the vector in place.
 */
using UnityEngine;
using Engine.Utilities;
using System;

namespace Engine.Utilities
{
    [System.Serializable]
    public struct VectorD {
        public double x;
        public double y;

        public VectorD(double x, double y) {
            this.x = x;
            this.y = y;
        }

        public double Length { get { return Math.Sqrt(x * x + y * y); } }
        public double LengthSqr { get { return (x * x + y * y); } }

        /// <summary>
        /// Exact component equality. This overload does not replace object.Equals or GetHashCode.
        /// </summary>
        public bool Equals(VectorD b) {
            return (x == b.x && y == b.y);
        }

        /// <summary>
        /// True when the distance between the vectors is strictly below err.
        /// </summary>
        public bool Equals(VectorD b, double err) {
            return (this - b).Length < err;
        }

        /// <summary>
        /// Vectors of length 0.000001 or less are left unchanged, which avoids dividing by zero.
        /// </summary>
        public void Normalize() {
            if (Length > 0.000001) {
                var l = Length;
                x /= l;
                y /= l;
            }
        }

        public VectorD Normalized() {
            VectorD ret;
            // Uses the same threshold as Normalize but returns a copy. A near-zero vector is
            // returned unchanged, not as unit length.
            if (Length > 0.000001) {
                ret.x = x / Length;
                ret.y = y / Length;
            } else {
                ret.x = x;
                ret.y = y;
            }
            return ret;
        }

        public static VectorD operator +(VectorD a, VectorD b) {
            VectorD ret;
            ret.x = a.x + b.x;
            ret.y = a.y + b.y;
            return ret;
        }

        public static VectorD operator -(VectorD a, VectorD b) {
            VectorD ret;
            ret.x = a.x - b.x;
            ret.y = a.y - b.y;
            return ret;
        }

        public static VectorD operator -(VectorD a) {
            VectorD ret;
            ret.x = -a.x;
            ret.y = -a.y;
            return ret;
        }

        public static VectorD operator *(VectorD v, double s) {
            VectorD ret;
            ret.x = v.x * s;
            ret.y = v.y * s;
            return ret;
        }

        public static VectorD operator *(double s, VectorD v) {
            VectorD ret;
            ret.x = v.x * s;
            ret.y = v.y * s;
            return ret;
        }

        public static VectorD operator /(VectorD v, double s) {
            VectorD ret;
            ret.x = v.x / s;
            ret.y = v.y / s;
            return ret;
        }

        /// <summary>
        /// Dot product: (1,2)·(3,4) = 11.
        /// </summary>
        public static double operator *(VectorD a, VectorD b) { //Dot product
            return a.x * b.x + a.y * b.y;
        }

        /// <summary>
        /// (1,0) becomes (0,-1), a quarter turn clockwise in a y-up frame. PerpRight gives the
        /// opposite direction.
        /// </summary>
        public VectorD PerpLeft() {
            VectorD ret;
            ret.x = y;
            ret.y = -x;
            return ret;
        }

        public VectorD PerpRight() {
            VectorD ret;
            ret.x = -y;
            ret.y = x;
            return ret;
        }
    }
}
