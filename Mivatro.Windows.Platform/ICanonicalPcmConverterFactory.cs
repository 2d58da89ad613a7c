/*
 * Builds a canonical PCM converter from an NAudio source WaveFormat.
 */
using NAudio.Wave;
using Mivatro.Application;

namespace Mivatro.Windows.Platform;

internal interface ICanonicalPcmConverterFactory
{
    ICanonicalPcmConverter Create(WaveFormat sourceFormat);
}
