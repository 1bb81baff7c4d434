/*
 * Stores an audio clip together with its subtitle text as a Unity ScriptableObject.
 */
using UnityEngine;

namespace CyviNo.SayoNui
{
    public partial class VoiceData : ScriptableObject
    {
        public VoiceData(AudioClip audioClip, string subtitle)
        {
            this.audioClip = audioClip;
            this.subtitle = subtitle;
        }
    }
}
