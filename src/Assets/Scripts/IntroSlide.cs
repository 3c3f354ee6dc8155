/*
 * Serializable data for one intro slide: a timestamped log text and a voice clip, with the speech
 * segment given as a start offset and length within that clip.
 */
using System;
using UnityEngine;

[Serializable]
public class IntroSlide
{
    [InspectorName("Время записи")]
    public string timestamp;
    [InspectorName("Текст записи")]
    [TextArea(3, 6)] public string text;
    [InspectorName("Озвучка с помехами")]
    public AudioClip voice;
    [InspectorName("Начало речи в клипе (с)")]
    [Min(0f)] public float voiceStart = 0.707f;
    [InspectorName("Длительность речи (с)")]
    [Min(0.1f)] public float voiceDuration = 8f;
}
