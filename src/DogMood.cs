/*
 * Lists seven byte-backed mood values, starting with Rest.
 */
namespace ZenteTro
{
    public enum DogMood : byte { Rest, Wander, Chase, Warn, Bite, Down, Sit }
}
