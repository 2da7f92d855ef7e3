/*
 * Lists six named pose values, the first being Auto.
 */
namespace ZenteTro
{
    public enum BenchPose { Auto, Relaxed, CrossedLegs, HandsBehindHead, HandsOnKnees, SunflowerSeeds }
}
