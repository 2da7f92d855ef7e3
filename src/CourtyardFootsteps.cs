/*
 * Plays footstep sounds and leaves fading wet shoe prints for a player. For the local player,
 * LateUpdate adds up the horizontal distance moved and fires a step at each stride. It raycasts
 * under the current foot and picks one of nine surface clip sets. It sends the step to the network
 * and stamps a print when the shoes are wet enough. Remote copies skip that path and replay
 * received steps through PlayNetworkStep. All prints share one ring-buffered mesh, which is built
 * in OnEnable and destroyed in OnDisable.
 */
using ZenteTro.Multiplayer;
using StarterAssets;
using System;
using UnityEngine;

namespace ZenteTro
{
    [DisallowMultipleComponent][DefaultExecutionOrder(120)]
    public sealed class CourtyardFootsteps : MonoBehaviour
    {
        [Range(0f,1f)] public float volume = 0.65f;
        [Min(10f)] public float footprintLifetime = 100f;
        public CourtyardEnvironment environment;
        public int LastSoundSurface { get; private set; } = -1;

        /// <summary>
        /// Number of print quads in the pool; once it is full, the oldest print is overwritten.
        /// </summary>
        const int Capacity = 192;
        readonly RaycastHit[] hits = new RaycastHit[16];
        readonly AudioClip[][] clips = new AudioClip[9][];
        /// <summary>
        /// Last clip played for each surface index, with -1 for none, so the same clip is not
        /// played twice in a row.
        /// </summary>
        readonly int[] lastVariants = { -1, -1, -1, -1, -1, -1, -1, -1, -1 };
        FirstPersonController motor; CourtyardStumble stumble; AudioSource audioSource;
        Mesh marks; Material markMaterial; GameObject markObject;
        Transform leftFoot, rightFoot;
        Vector3 previousPosition;
        CourtyardExteriorAudio exteriorMix;
        readonly Vector3[] vertices = new Vector3[Capacity*4];
        readonly Color[] colors = new Color[Capacity*4];
        /// <summary>
        /// Per-vertex stamp time and lifetime, uploaded as uv2.
        /// </summary>
        readonly Vector2[] life = new Vector2[Capacity*4];
        float distance, shoeWater;
        int nextPrint, nextFoot;
        public int StepCount { get; private set; }
        public int FootprintCount { get; private set; }

        void OnEnable()
        {
            motor = GetComponent<FirstPersonController>();
            stumble = GetComponent<CourtyardStumble>();
            if (environment == null) environment = FindFirstObjectByType<CourtyardEnvironment>();
            var binding = GetComponent<CourtyardPlayerBinding>();
            var animator = binding != null ? binding.characterAnimator : GetComponentInChildren<Animator>();
            if (animator != null && animator.isHuman)
            { leftFoot = animator.GetBoneTransform(HumanBodyBones.LeftFoot); rightFoot = animator.GetBoneTransform(HumanBodyBones.RightFoot); }
            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            audioSource.volume = CourtyardAudioSettings.FootstepsVolume;
            var networkPlayer = GetComponent<CourtyardNetworkPlayer>();
            // Remote players' steps are fully 3D. The owner's own steps are mostly 2D.
            audioSource.spatialBlend = networkPlayer != null && !networkPlayer.IsOwner ? 1f : 0.25f;
            audioSource.minDistance = 2f; audioSource.maxDistance = 15f; audioSource.rolloffMode = AudioRolloffMode.Linear;
            exteriorMix = CourtyardExteriorAudio.Attach(audioSource);
            for (int i=0;i<9;i++) clips[i]=CourtyardFootstepAudio.Load(i);
            Array.Clear(vertices,0,vertices.Length); Array.Clear(colors,0,colors.Length); Array.Clear(life,0,life.Length);
            var shader=Resources.Load<Shader>("Shaders/CourtyardFootprint");
            if(shader!=null){ markMaterial=new Material(shader){name="Wet shoe prints (runtime)"}; markObject=new GameObject("Fading wet shoe prints"); marks=new Mesh(){name="Footprint pool"}; marks.MarkDynamic();
            Vector2[] uv=new Vector2[Capacity*4]; int[] tris=new int[Capacity*6];
            // Each quad gets four UV corners and two triangles, (v, v+1, v+2) and (v, v+2, v+3).
            for(int i=0;i<Capacity;i++){int v=i*4,t=i*6; uv[v]=Vector2.zero;uv[v+1]=Vector2.right;uv[v+2]=Vector2.one;uv[v+3]=Vector2.up; tris[t]=v;tris[t+1]=v+1;tris[t+2]=v+2;tris[t+3]=v;tris[t+4]=v+2;tris[t+5]=v+3;}
            marks.vertices=vertices; marks.uv=uv; marks.triangles=tris; marks.colors=colors; marks.uv2=life; markObject.AddComponent<MeshFilter>().sharedMesh=marks;
            var renderer=markObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial=markMaterial; renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows=false;}
            previousPosition=transform.position; distance=0; shoeWater=0; nextPrint=0; nextFoot=0;
            for(int i=0;i<lastVariants.Length;i++)lastVariants[i]=-1;
        }


        void LateUpdate()
        {
            // The volume setting is pushed every frame, before the remote check, so remote
            // players' steps follow it too.
            if(exteriorMix!=null) exteriorMix.Volume=CourtyardAudioSettings.FootstepsVolume;
            var networkPlayer=GetComponent<CourtyardNetworkPlayer>();
            // Remote players make no steps of their own here; theirs arrive through
            // PlayNetworkStep.
            if(networkPlayer!=null&&networkPlayer.IsSpawned&&!networkPlayer.IsOwner)return;

            Vector3 delta = transform.position - previousPosition;
            previousPosition = transform.position;
            float horizontal = new Vector2(delta.x, delta.z).magnitude;
            // Shoe wetness dries linearly, from 1 to 0 over 35 seconds.
            shoeWater = Mathf.MoveTowards(shoeWater, 0, Time.deltaTime/35f);
            // A move of more than 2 m in one frame counts as a teleport. It, and being airborne,
            // seated or fallen, resets the stride.
            if(Time.deltaTime<=0f||horizontal>2f||motor==null||!motor.Grounded||motor.IsSeated||(stumble!=null&&stumble.IsFallen)) { distance=0; return; }
            if(horizontal<0.002f){distance=0;return;}
            float speed=horizontal/Time.deltaTime;

            distance += horizontal;
            // The stride grows with speed. 1 m/s or less gives 0.64 m, 6 m/s or more gives 1.35 m,
            // and 3.5 m/s gives about 1.0 m.
            float stride=Mathf.Lerp(0.64f,1.35f,Mathf.InverseLerp(1f,6f,speed));
            // The modulo keeps the leftover distance, so the stride spacing does not drift.
            if(distance<stride)return;distance%=stride;
            Transform foot=nextFoot==0?leftFoot:rightFoot;
            // Without a humanoid foot bone, the ray starts 0.1 m to the player's left or right.
            Vector3 origin=foot!=null?foot.position:transform.position+transform.right*(nextFoot==0?-.1f:.1f);
            if(!GroundAt(origin,out RaycastHit hit))return;
            var contact=CourtyardSurfaceContact.At(hit,environment);
            // A puddle over 0.1 selects the Puddle set, index 8. Otherwise a wetness over 0.2
            // shifts the kind index up by four, to the wet counterpart in the folder list.
            int surface=contact.puddle>.1f?8:(int)contact.kind+(contact.wetness>.2f?4:0);

            int variant=-1; float pitch=1f;
            // Louder when faster: 55% of volume at 1 m/s, rising to full at 6 m/s.
            float stepVolume=volume*Mathf.Lerp(.55f,1f,Mathf.InverseLerp(1f,6f,speed));
            var stepClips=clips[surface];
            if(stepClips!=null&&stepClips.Length>0&&audioSource!=null)
            {
                int clipIndex=0;
                if(stepClips.Length>1)
                {
                    // After the first pick, one fewer value is drawn and picks at or above the
                    // last index are moved up by one. For example, with four clips and last 2, a
                    // draw of 0, 1 or 2 becomes 0, 1 or 3.
                    clipIndex=UnityEngine.Random.Range(0,stepClips.Length-(lastVariants[surface]<0?0:1));
                    if(lastVariants[surface]>=0&&clipIndex>=lastVariants[surface])clipIndex++;
                }
                lastVariants[surface]=clipIndex;
                variant=clipIndex;
                pitch=UnityEngine.Random.Range(.985f,1.015f);
                audioSource.pitch=pitch;
                audioSource.PlayOneShot(stepClips[clipIndex],stepVolume);
            }
            LastSoundSurface=surface;StepCount++;
            shoeWater=Mathf.Max(shoeWater,Mathf.Max(contact.wetness,contact.puddle));
            // Sending the exact variant and pitch lets other clients replay the same sound.
            GetComponent<CourtyardNetworkActions>()?.SendFootstep(hit.point,hit.normal,delta.normalized,surface,nextFoot,shoeWater,stepVolume,variant,pitch);
            if(shoeWater>.12f&&marks!=null)
            {
                Stamp(hit,delta.normalized,shoeWater,nextFoot);
                // Each print uses up some of the water, so the prints fade out over a trail.
                shoeWater*=.9f;
            }
            nextFoot=1-nextFoot;
        }
        public void PlayNetworkStep(Vector3 point,Vector3 normal,Vector3 direction,int surface,int side,float water,float loudness,int variant,float pitch)
        {
            // Out-of-range surface or variant values from the network are ignored, not indexed.
            if(!isActiveAndEnabled||surface<0||surface>=clips.Length)return;
            var stepClips=clips[surface];
            if(audioSource!=null&&stepClips!=null&&variant>=0&&variant<stepClips.Length)
            {
                audioSource.pitch=pitch;
                audioSource.PlayOneShot(stepClips[variant],loudness);
            }
            LastSoundSurface=surface;StepCount++;
            // Only point and normal are filled in, which is all that Stamp reads.
            if(water>.12f&&marks!=null)Stamp(new RaycastHit{point=point,normal=normal},direction,water,side);
        }

        bool GroundAt(Vector3 p,out RaycastHit hit)
        {
            hit=default;
            // The ray starts 0.3 m above the point and reaches 0.55 m below it. At most 16 hits
            // are seen.
            var found=Physics.RaycastNonAlloc(p+Vector3.up*.3f,Vector3.down,hits,.85f,Physics.DefaultRaycastLayers,QueryTriggerInteraction.Ignore);
            float best=float.MaxValue;
            for(int i=0;i<found;i++)
            {
                // The search skips the player's own colliders and surfaces steeper than a normal y
                // of 0.55, and keeps the nearest hit.
                if(!hits[i].transform.IsChildOf(transform)&&hits[i].normal.y>.55f&&hits[i].distance<best)
                {best=hits[i].distance;hit=hits[i];}
            }
            return best<float.MaxValue;
        }

        void Stamp(RaycastHit hit,Vector3 forward,float strength,int side)
        {
            // The walking direction is flattened onto the ground so the quad lies on slopes.
            forward=Vector3.ProjectOnPlane(forward,hit.normal).normalized;
            // The quad is 0.13 m wide and 0.30 m long, centred on the hit.
            Vector3 right=Vector3.Cross(hit.normal,forward)*.065f;forward*=.15f;
            // The print is lifted 9 mm along the normal so it sits above the ground mesh.
            Vector3 p=hit.point+hit.normal*.009f;
            int i=nextPrint*4;
            vertices[i]=p-right-forward;vertices[i+1]=p+right-forward;vertices[i+2]=p+right+forward;vertices[i+3]=p-right+forward;
            // While it rains, a print lasts 45% as long: 100 s becomes 45 s.
            float lifetime=environment!=null&&environment.RainAmount>.1f?footprintLifetime*.45f:footprintLifetime;
            for(int v=0;v<4;v++)
            {
                // Red holds the foot side, 0 or 1, and alpha holds the wetness strength.
                colors[i+v]=new Color(side,0,0,strength);
                life[i+v]=new Vector2(Time.time,lifetime);
            }
            // The whole pool arrays are re-uploaded for each print.
            marks.vertices=vertices;marks.colors=colors;marks.uv2=life;marks.RecalculateBounds();
            nextPrint=(nextPrint+1)%Capacity;FootprintCount++;
        }

        /// <summary>
        /// Destroys every object OnEnable created, including the AudioSource, so a later enable
        /// builds them again.
        /// </summary>
        void OnDisable(){if(markObject!=null)Destroy(markObject);if(marks!=null)Destroy(marks);if(markMaterial!=null)Destroy(markMaterial);if(audioSource!=null)Destroy(audioSource);markObject=null;marks=null;markMaterial=null;audioSource=null;}
    }
}
