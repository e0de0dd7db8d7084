/*
 * Computes a held bat's center point and axis direction from the time since a swing or equip
 * began. Sample blends between fixed keyframe vectors in timed phases, ending at
 * Core.Wire.SwingSeconds, for a side swing that can be mirrored, an overhead chop, or a lower
 * variant. Prepare and Equip reuse Sample's rest pose or blend a given pose in from a separate
 * start pose.
 */
using UnityEngine;
namespace BonkTogether {
internal static class BatPath{
 public const double FlourishSeconds=.35,FlourishSettle=.24;
 public static void Sample(double elapsed,out Vector3 center,out Vector3 axis,bool reverse=false,bool chained=false,bool overhead=false,bool lowBall=false){
  Vector3 defaultCenter=new Vector3(.1f,-.13f,.21f),defaultAxis=new Vector3(.46f,.89f,-.025f).normalized;
  // Times that are negative or at or past the swing's length give the idle pose.
  if(elapsed<0||elapsed>=Core.Wire.SwingSeconds){center=defaultCenter;axis=defaultAxis;return;}
  if(overhead){
   Vector3 raiseCenter=new Vector3(0,.30f,.24f),raiseAxis=Vector3.up,chop=new Vector3(0,-.24f,.38f),chopAxis=new Vector3(0,-.82f,.57f).normalized;
   if(elapsed<.12)Mix(defaultCenter,raiseCenter,defaultAxis,raiseAxis,elapsed/.12,out center,out axis);
   else if(elapsed<Core.Motion.ChainSeconds){float s=Mathf.Clamp01((float)((elapsed-.12)/FlourishSettle)),f=.65f*s+.35f*Core.Motion.Smooth(s);center=Vector3.Lerp(raiseCenter,chop,f);axis=Vector3.Slerp(raiseAxis,chopAxis,f).normalized;}
   else Mix(chop,defaultCenter,chopAxis,defaultAxis,(elapsed-Core.Motion.ChainSeconds)/.33,out center,out axis);
   return;
  }
  // The sign d flips every x component, so a reverse swing mirrors the forehand path.
  float d=reverse?-1:1;
  Vector3 pull=new Vector3(.14f*d,.08f,.25f),top=new Vector3(.82f*d,.55f,-.04f).normalized,contact=new Vector3(-.13f*d,-.18f,.32f),follow=new Vector3(-.82f*d,-.45f,.35f).normalized;
  // The chained start is the contact point and follow axis mirrored in x, which is where a swing
  // with the opposite reverse flag ends.
  Vector3 chainedCenter=new Vector3(.13f*d,-.18f,.32f),chainedAxis=new Vector3(.82f*d,-.45f,.35f).normalized;
  if(lowBall){
   pull=new Vector3(.14f*d,-.20f,.30f);top=new Vector3(.82f*d,.10f,-.04f).normalized;
   contact=new Vector3(-.13f*d,-.42f,.40f);follow=new Vector3(-.82f*d,-.15f,.35f).normalized;
  }
  if(elapsed<.22)Mix(chained?chainedCenter:defaultCenter,pull,chained?chainedAxis:defaultAxis,top,elapsed/.22,out center,out axis);
  else if(elapsed<Core.Motion.ChainSeconds){
   // The forward bulge 4·driven·s·0.07 is zero at both ends and peaks at 0.07 when s is 0.5.
   float s=Core.Motion.Strike(elapsed),driven=1-s;center=Vector3.Lerp(pull,contact,s)+Vector3.forward*(4*driven*s*.07f);
   // The axis passes through the near-horizontal floor direction halfway through the strike.
   Vector3 floor=new Vector3(0,lowBall?-.20f:-.05f,1).normalized;axis=(s<.5f?Vector3.Slerp(top,floor,s*2):Vector3.Slerp(floor,follow,s*2-1)).normalized;
  }else{
   float finish=Core.Motion.Recovery(elapsed);center=Vector3.Lerp(contact,defaultCenter,finish);Vector3 up=new Vector3(-.35f*d,.93f,.05f).normalized;axis=(finish<.5f?Vector3.Slerp(follow,up,Core.Motion.Smooth(finish*2)):Vector3.Slerp(up,defaultAxis,Core.Motion.Smooth(finish*2-1))).normalized;
  }
 }
 public static void Prepare(double age,out Vector3 center,out Vector3 axis){
  Sample(Mathf.Min((float)age,.18f),out center,out axis);
  // With age 0.30, s is Smooth(0.12/0.24), which blends partway from the 0.18-second pose toward
  // the raised pose.
  if(age<=.18)return;float s=Core.Motion.Smooth((float)((age-.18)/FlourishSettle));center=Vector3.Lerp(center,new Vector3(0,.30f,.24f),s);axis=Vector3.Slerp(axis,Vector3.up,s).normalized;
 }
 public static void Equip(double age,ref Vector3 center,ref Vector3 axis){
  // At age 0 the fixed start pose is used, and at FlourishSeconds the caller's pose is used.
  // Outside that range the pose is left unchanged.
  if(age<0||age>=FlourishSeconds)return;float s=Core.Motion.Smooth((float)(age/FlourishSeconds));center=Vector3.Lerp(new Vector3(.2f,-.3f,.29f),center,s);
  axis=Vector3.Slerp(new Vector3(.72f,.30f,.62f).normalized,axis,s).normalized;
 }
 static void Mix(Vector3 a,Vector3 b,Vector3 x,Vector3 y,double time,out Vector3 center,out Vector3 axis){float s=Core.Motion.Smooth((float)time);center=Vector3.Lerp(a,b,s);axis=Vector3.Slerp(x,y,s).normalized;}
}
}
