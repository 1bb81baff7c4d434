/*
 * Adds the audio clip and subtitle text each voice line carries.
 */
using UnityEngine;

namespace CyviNo.SayoNui
{
    public partial class VoiceData
    {
        public AudioClip audioClip;
        public string subtitle;
    }
}
