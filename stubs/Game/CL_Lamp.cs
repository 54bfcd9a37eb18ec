// Stand-in for the game's CL_Lamp (a lamp the effects manager drives) so the plug-in runs outside the game.
using UnityEngine;

/// <summary>A lamp's settings; plain data. SetColor and InstantFade store the colour and fade.</summary>
public class CL_Lamp : MonoBehaviour
{
    public enum Animations
    {
        None,
        HardFlicker
    }

    public float angle;
    public bool isEffector;
    public float corruptionIntensity;
    public float bypassLightmap;
    public float emissiveMult;
    public bool prioritizeOnEnable;
    public bool lampActive;
    public Animations anim;
    public float animSpeed;
    public float animAmplitude;
    public float flickerLerpSpeed;
    public float range;
    public float curRange;
    public float intensity;
    public Color color;
    /// <summary>How far the lamp is faded in: 0 off, 1 fully on.</summary>
    public float fade;

    public void SetColor(Color c)
    {
        color = c;
    }

    /// <summary>Sets the fade at once, without a transition.</summary>
    public void InstantFade(float amount)
    {
        fade = amount;
    }
}
