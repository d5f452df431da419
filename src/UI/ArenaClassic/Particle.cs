/*
 * Mutable per-particle state of twelve doubles and one flag, with no behavior.
 */
namespace PrineTo.UI.ArenaClassic {
class Particle {
    public double X, Y, Vx, Vy, S, L, D, Ph, Z, A, Rad, Sp;
    public bool Blue;
}
}
