/*
 * Fades a CabinBlend between 0 and 1 over transitionSeconds according to whether the bound player
 * sits in a vehicle seat, and plays a looping roof-rain sound scaled by that blend and by rain and
 * wind. Active points to the instance whose camera and follow component are both enabled, and
 * ExteriorBlend gives other code a muffle amount for outside sounds. The execution order of -100
 * runs this before scripts with default order.
 */
using UnityEngine;

namespace ZenteTro {
[DefaultExecutionOrder(-100)][DisallowMultipleComponent]
public sealed class CourtyardVehicleAudio:MonoBehaviour{
 [Range(0,1)]public float exteriorVolume=.25f;
 [Range(100,22000)]public float exteriorCutoff=1200f;
 [Range(0,1)]public float roofVolume=.7f;[Min(.05f)]public float transitionSeconds=.45f;
 public float CabinBlend{get;private set;}
 public Transform CarRoot{get;private set;}
 public static CourtyardVehicleAudio Active{get;private set;}
 CourtyardBenchInteraction listener;CourtyardEnvironment environment;ThirdPersonCameraFollow follow;Camera view;
 public AudioClip roofRain;public AudioSource RoofSource{get;private set;}
 /// <summary>
 /// Clears the static reference at subsystem registration, so a destroyed instance isn't kept from
 /// the previous play session.
 /// </summary>
 [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]static void ResetStatic(){Active=null;}
 void Awake(){follow=GetComponent<ThirdPersonCameraFollow>();view=GetComponent<Camera>();if(roofRain==null)roofRain=Resources.Load<AudioClip>("Audio/Vehicle/RainOnCarRoof_CC0");
  var go=new GameObject("Local car roof rain");go.transform.SetParent(transform,false);RoofSource=go.AddComponent<AudioSource>();RoofSource.playOnAwake=false;RoofSource.clip=roofRain;RoofSource.loop=true;RoofSource.spatialBlend=0;RoofSource.dopplerLevel=0;RoofSource.reverbZoneMix=0;RoofSource.priority=80;RoofSource.volume=0;}
 public void Bind(CourtyardBenchInteraction owner){listener=owner;}
 /// <summary>
 /// Unscaled time keeps the fade moving even when time scale is zero.
 /// </summary>
 void Update(){UpdateMix(Time.unscaledDeltaTime);}
 public void UpdateMix(float deltaTime){
  bool active=view!=null&&view.isActiveAndEnabled&&follow!=null&&follow.isActiveAndEnabled;
  if(active)Active=this;else if(Active==this)Active=null;
  var seat=active&&listener!=null&&listener.isActiveAndEnabled&&listener.IsSeated?listener.CurrentBench?.vehicleSeat:null;
  // CarRoot stays set while fading out after leaving the seat and is cleared only once the blend
  // reaches 0.
  if(seat!=null)CarRoot=seat.carRoot;
  // The blend moves by deltaTime/transitionSeconds each update, so with 0.45 s a full fade takes
  // 0.45 s of unscaled time.
  CabinBlend=Mathf.MoveTowards(CabinBlend,seat!=null&&seat.carRoot!=null?1:0,Mathf.Max(0,deltaTime)/Mathf.Max(.05f,transitionSeconds));
  if(CabinBlend==0)CarRoot=null;
  if(environment==null)environment=FindFirstObjectByType<CourtyardEnvironment>();
  float rain=environment!=null&&environment.isActiveAndEnabled?environment.RainAmount:0f,wind=environment!=null?environment.WindAmount:0f;
  // Wind raises volume from 80% to 100%; an inactive camera is silent.
  RoofSource.volume=active?CabinBlend*rain*CourtyardAudioSettings.RainVolume*roofVolume*Mathf.Lerp(.8f,1f,wind):0;
  if(RoofSource.volume>.001f&&RoofSource.clip!=null){if(!RoofSource.isPlaying)RoofSource.Play();}
  else if(RoofSource.isPlaying)RoofSource.Stop();
 }
 public float ExteriorBlend(Transform emitter){
  // Sounds from someone seated in the same car aren't muffled, because they are inside the cabin
  // too.
  if(CarRoot==null)return 0;if(emitter!=null){var occupant=emitter.GetComponentInParent<CourtyardBenchInteraction>();if(occupant!=null&&occupant.IsSeated&&occupant.CurrentBench?.vehicleSeat!=null&&occupant.CurrentBench.vehicleSeat.carRoot==CarRoot)return 0;}
  return CabinBlend;
 }
 public static bool InSameVehicle(Transform first,Transform second){
  var firstSeating=first!=null?first.GetComponentInParent<CourtyardBenchInteraction>():null;var secondSeating=second!=null?second.GetComponentInParent<CourtyardBenchInteraction>():null;
  var firstCar=firstSeating!=null&&firstSeating.IsSeated?firstSeating.CurrentBench?.vehicleSeat?.carRoot:null;var secondCar=secondSeating!=null&&secondSeating.IsSeated?secondSeating.CurrentBench?.vehicleSeat?.carRoot:null;
  // Both must sit in seats that belong to the same car; two unseated transforms give false.
  return firstCar!=null&&firstCar==secondCar;
 }
 void OnDisable(){if(Active==this)Active=null;CabinBlend=0;CarRoot=null;if(RoofSource!=null){RoofSource.Stop();RoofSource.volume=0;}}
 void OnDestroy(){if(RoofSource!=null)Destroy(RoofSource.gameObject);}
}
}
