/*
 * Sorts a raycast hit into a surface kind by keywords in its material name, or in the collider
 * name when no material is found, then works out how wet it is and how much puddle it has from the
 * environment's weather. The material's _WetResponse and _PuddleStrength values scale that result.
 * WaterAt samples value noise at world X and Z, so wet patches and puddles stay fixed to places
 * rather than following the viewer.
 */
using UnityEngine;

namespace ZenteTro {
public static class CourtyardSurfaceContact {
public enum Kind { Asphalt, Tile, Grass, Soil }
public struct Sample { public Kind kind; public float wetness, puddle; }

public static Sample At(RaycastHit hit, CourtyardEnvironment environment) {
var r = hit.collider.GetComponent<Renderer>();
if(r==null) r=hit.collider.GetComponentInParent<Renderer>();
var m=r==null?null:r.sharedMaterial;
string surfaceName=m==null?hit.collider.name.ToLowerInvariant():m.name.ToLowerInvariant();
// Order matters: grass words win over soil words, which win over "asphalt", and any other name
// counts as Tile, so "grass_soil" gives Grass.
var kind=surfaceName.Contains("grass")||surfaceName.Contains("meadow")?Kind.Grass:surfaceName.Contains("soil")||surfaceName.Contains("dirt")||surfaceName.Contains("earth")||surfaceName.Contains("ground")?Kind.Soil:surfaceName.Contains("asphalt")?Kind.Asphalt:Kind.Tile;
// A material without these properties keeps wetness unscaled but gets no puddles, and a hit with
// no material at all also gets no puddles.
float response=m!=null&&m.HasProperty("_WetResponse")?m.GetFloat("_WetResponse"):1;
float strength=m!=null&&m.HasProperty("_PuddleStrength")?m.GetFloat("_PuddleStrength"):0;
var water=WaterAt(hit.point,hit.normal,environment,response,strength);
return new Sample{kind=kind,wetness=water.x,puddle=water.y};
}

public static Vector2 WaterAt(Vector3 position, Vector3 normal, CourtyardEnvironment env, float response=1, float strength=1) {
if(env==null)return Vector2.zero;
var uv=new Vector2(position.x,position.z);
float wet=env.SurfaceWetness,puddleAmount=env.PuddleAmount;
float dry=Noise(uv*0.31f+new Vector2(23,51))*0.7f+Noise(uv*1.1f)*0.3f;
// Surfaces become wet where the dry noise rises above a band of 1-wet±0.12, so more wetness covers
// more ground; Clamp01(wet*5) fades this in, for example halving it at wet 0.1.
float wetness=Smooth(1-wet-0.12f,1-wet+0.12f,dry)*Mathf.Clamp01(wet*5);
wetness=Mathf.Lerp(wetness,1,Mathf.Clamp01(env.RainAmount*1.5f))*wet;
float noise=Noise(uv*0.24f+new Vector2(71,13))*0.72f+Noise(uv*0.63f+Vector2.one*5)*0.28f,puddleStart=Mathf.Lerp(0.91f,0.62f,puddleAmount);
float puddle=Smooth(puddleStart,Mathf.Lerp(.98f,.76f,puddleAmount),noise)*Mathf.Clamp01(puddleAmount*4)*strength*Smooth(.75f,.98f,normal.y);
return new Vector2(Mathf.Clamp01(wetness*response),puddle);
}
static float Smooth(float a,float b,float v){return Mathf.SmoothStep(0,1,Mathf.InverseLerp(a,b,v));}
static float Frac(float v){return v-Mathf.Floor(v);}
static float Hash(Vector2 p){p=new Vector2(Frac(p.x*123.34f),Frac(p.y*456.21f));float d=Vector2.Dot(p,p+Vector2.one*45.32f);p+=Vector2.one*d;return Frac(p.x*p.y);}
/// <summary>
/// Value noise: hashes the four integer corners around p and blends them with smoothstep weights.
/// </summary>
static float Noise(Vector2 p){var i=new Vector2(Mathf.Floor(p.x),Mathf.Floor(p.y));var f=p-i;f=new Vector2(f.x*f.x*(3-2*f.x),f.y*f.y*(3-2*f.y));return Mathf.Lerp(Mathf.Lerp(Hash(i),Hash(i+Vector2.right),f.x),Mathf.Lerp(Hash(i+Vector2.up),Hash(i+Vector2.one),f.x),f.y);}
}
}
