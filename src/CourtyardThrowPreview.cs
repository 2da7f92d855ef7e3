/*
 * Predicts a thrown pickup's flight by stepping gravity and the body's linear damping at the
 * physics timestep, sphere-casting each step with the item's radius to find where it first touches
 * something. Predict fills Points and the contact properties, and Draw reads them into an arc line
 * and a ring at the contact, so Predict must come first. Draw leaves both lines hidden until
 * SetVisible(true) is called, and Dispose destroys the hidden objects and material it created.
 */
using System;
using UnityEngine;

namespace ZenteTro {
public sealed class CourtyardThrowPreview:IDisposable{
public readonly Vector3[] Points=new Vector3[512];public int PointCount{get;private set;}
public bool HasContact{get;private set;}public Vector3 ContactPoint{get;private set;}public Vector3 ContactNormal{get;private set;}public Collider ContactCollider{get;private set;}
GameObject root;Material material;LineRenderer arc,ring;readonly RaycastHit[] hits=new RaycastHit[32];readonly Collider[] overlaps=new Collider[32];readonly Vector3[] ringPoints=new Vector3[40];
public void Predict(CourtyardPickupItem item,Transform owner,Vector3 start,Vector3 velocity){
PointCount=1;Points[0]=start;HasContact=false;ContactCollider=null;float radius=item.radius;
int overlapCount=Physics.OverlapSphereNonAlloc(start,radius,overlaps,~0,QueryTriggerInteraction.Ignore);
// If the item already overlaps something at the start, that is the contact and the arc is a single
// point; when start lies inside the collider, ClosestPoint returns start and the normal falls back
// to up.
for(int i=0;i<overlapCount;i++)if(!Ignore(overlaps[i],item,owner)){HasContact=true;ContactCollider=overlaps[i];ContactPoint=overlaps[i].ClosestPoint(start);ContactNormal=(start-ContactPoint).normalized;if(ContactNormal.sqrMagnitude<.01f)ContactNormal=Vector3.up;return;}
float seconds=Mathf.Max(.005f,Time.fixedDeltaTime),damping=Mathf.Max(0,1-item.Body.linearDamping*seconds);
// Covers up to 7 seconds of flight, limited by the point buffer: a 0.02 step gives 350 steps, and
// smaller steps are capped at 511.
int maxSteps=Mathf.Min(Points.Length-1,Mathf.CeilToInt(7f/seconds));
for(int step=0;step<maxSteps;step++){
// Velocity is updated before position, so each step moves with the new gravity-adjusted, damped
// velocity.
velocity=(velocity+(item.Body.useGravity?Physics.gravity:Vector3.zero)*seconds)*damping;
var next=start+velocity*seconds;var segment=next-start;float length=segment.magnitude;
int count=Physics.SphereCastNonAlloc(start,radius,segment.normalized,hits,length,~0,QueryTriggerInteraction.Ignore);
int nearest=-1;float distance=float.MaxValue;
// Cast results have no set order, so this keeps the closest hit that isn't ignored.
for(int i=0;i<count;i++)if(!Ignore(hits[i].collider,item,owner)&&hits[i].distance<distance){nearest=i;distance=hits[i].distance;}
if(nearest>=0){
HasContact=true;ContactCollider=hits[nearest].collider;ContactPoint=hits[nearest].point;ContactNormal=hits[nearest].normal;
// A cast that starts out already overlapping reports distance 0 and a zero point; a plain ray
// along the segment finds a real surface point, and if that misses, the point is estimated one
// radius back along the normal.
if(distance<=1e-5f&&ContactPoint==Vector3.zero){
if(ContactCollider.Raycast(new Ray(start,segment.normalized),out var rc,radius+length+.02f)){ContactPoint=rc.point;ContactNormal=rc.normal;}else ContactPoint=start-ContactNormal*radius;
}
Points[PointCount++]=start+segment.normalized*distance;break;
}
Points[PointCount++]=next;start=next;
}
}
/// <summary>
/// Hits on the thrower or on the item itself never count as contact.
/// </summary>
static bool Ignore(Collider collider,CourtyardPickupItem item,Transform owner){return collider==null||collider.transform.IsChildOf(owner)||collider.transform.IsChildOf(item.transform);}
public void Draw(float itemRadius)
{
 // Objects are built on the first call only; without the shader nothing is created or drawn. Layer
 // 2 is Unity's Ignore Raycast layer.
 if(root==null){var shader=Resources.Load<Shader>("Shaders/ThrowPreview");if(shader==null)return;root=new GameObject("Local throw trajectory"){hideFlags=HideFlags.HideAndDontSave,layer=2};material=new Material(shader){hideFlags=HideFlags.HideAndDontSave};arc=MakeLine("Flight arc",.018f);ring=MakeLine("First contact marker",.016f);ring.loop=true;}
 // Steep contacts, such as walls with normal.y below 0.45, are tinted orange, and other contacts
 // are pale blue.
 var color=HasContact&&ContactNormal.y<.45f?new Color(1,.63f,.25f,.9f):new Color(.86f,.96f,1,.9f);
 arc.startColor=arc.endColor=color;arc.positionCount=PointCount;for(int i=0;i<PointCount;i++)arc.SetPosition(i,Points[i]);
 ring.startColor=ring.endColor=color;
 if(HasContact){
  // Picks right instead of up when the normal is close to vertical, so the cross product never
  // becomes zero.
  var n=ContactNormal;var t=Vector3.Cross(n,Mathf.Abs(n.y)>.9f?Vector3.right:Vector3.up).normalized;var b=Vector3.Cross(n,t);
  float radius=Mathf.Max(.1f,itemRadius);for(int i=0;i<ringPoints.Length;i++){float a=i*Mathf.PI*2f/ringPoints.Length;ringPoints[i]=ContactPoint+n*.015f+(t*Mathf.Cos(a)+b*Mathf.Sin(a))*radius;}
  ring.positionCount=ringPoints.Length;ring.SetPositions(ringPoints);
 }
 SetVisible(false);
}
LineRenderer MakeLine(string name,float width){
 var go=new GameObject(name){layer=2};go.transform.SetParent(root.transform,false);var line=go.AddComponent<LineRenderer>();
 line.sharedMaterial=material;line.useWorldSpace=true;line.widthMultiplier=width;line.numCapVertices=3;line.numCornerVertices=2;
 line.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;line.receiveShadows=false;line.enabled=false;return line;
}
public void SetVisible(bool visible){if(arc!=null)arc.enabled=visible&&PointCount>1;if(ring!=null)ring.enabled=visible&&HasContact;}
public void Dispose(){if(root!=null)UnityEngine.Object.Destroy(root);if(material!=null)UnityEngine.Object.Destroy(material);}
}
}
