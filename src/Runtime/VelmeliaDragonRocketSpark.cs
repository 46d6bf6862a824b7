/*
 * Moves a spark along the velocity given to Initialize, pulls it down at 9.8 units per second
 * squared, and destroys its GameObject once it has updated for half a second.
 */
using UnityEngine;
namespace QualeTra.Runtime;
/// <summary>Small pooled-free spark VFX around EZ rocket impacts.</summary>
internal sealed class VelmeliaDragonRocketSpark:MonoBehaviour
{
 private Vector3 _velocity;
 private float _age;
 public VelmeliaDragonRocketSpark(System.IntPtr ptr):base(ptr){}
 public void Initialize(Vector3 velocity){_velocity=velocity;}
 public void Update()
 {
  _age+=Time.deltaTime;
  if(_age>=.5f){Destroy(gameObject);return;}
  _velocity+=Vector3.down*(9.8f*Time.deltaTime);
  transform.position+=_velocity*Time.deltaTime;
 }
}
