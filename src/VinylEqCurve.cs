/*
 * Holds a catalog of vinyl playback EQ curves, each described by three time constants in
 * microseconds plus display text. The microsecond values are stored as entered, and the computed
 * properties convert them to seconds when read, substituting a tiny positive value when the treble
 * constant is missing. A shared RIAA instance is built first and then placed at the head of the
 * static AllCurves list, which, together with ToString, lets a list of curves be shown by name.
 */
using System;
using System.Collections.Generic;

namespace DSDPlayerWpf
{
    /// <summary>
    /// All known vinyl EQ curves — historical and modern.
    ///
    /// A time constant τ = T defines a turnover frequency f = 1/(2π×T):
    ///   τ₁ = 3180µs → f₁ =    50.05 Hz  (bass de-emphasis rolloff)
    ///   τ₂ =  318µs → f₂ =   500.5  Hz  (pre-emphasis bass boost turnover)
    ///   τ₃ =  75µs  → f₃ = 2122.1  Hz  (pre-emphasis treble boost onset)
    /// </summary>
    internal sealed class VinylEqCurve
    {
        /// <summary>
        /// The init accessors allow these values to be set only in an object initializer, so a
        /// curve's properties stay fixed once it is built.
        /// </summary>
        public string   Name        { get; init; }
        public string   Era         { get; init; }
        public string   Description { get; init; }
        /// <summary>
        /// The microsecond values are kept exactly as written, so code that needs seconds should
        /// read Tau1, Tau2 and Tau3 instead.
        /// </summary>
        public double   Tau1_us     { get; init; }   // bass rolloff pole (µs)
        public double   Tau2_us     { get; init; }   // bass boost turnover (µs)
        public double   Tau3_us     { get; init; }   // treble boost onset (µs)

        /// <summary>
        /// Multiplying by 1e-6 gives seconds, so 1590 µs becomes 0.00159 s; unlike Tau3, a zero
        /// value here passes through as zero seconds.
        /// </summary>
        public double Tau1 => Tau1_us * 1e-6;
        public double Tau2 => Tau2_us * 1e-6;
        /// <summary>
        /// Any value at or below zero maps to 1e-9 s, not just an exact zero. Its turnover,
        /// 1/(2π×1e-9), is about 159 MHz, which puts the treble stage far above the audio band
        /// while keeping the constant positive. By contrast, 50 µs gives 0.00005 s and a turnover
        /// near 3183 Hz.
        /// </summary>
        public double Tau3 => Tau3_us > 0 ? Tau3_us * 1e-6 : 1e-9;  // 0 = no treble boost

        /// <summary>
        /// Because this returns Name, any string conversion or list display of a curve shows its
        /// name, and a curve built without a Name yields null.
        /// </summary>
        public override string ToString() => Name;

        /// <summary>
        /// This field must stay above AllCurves. Static field initializers run in source order, so
        /// moving it below would put a null at the head of the list.
        /// </summary>
        public static readonly VinylEqCurve RIAA = new()
        {
            Name        = "RIAA (1954)",
            Era         = "1954–present",
            Description = "Universal standard adopted 1954. All modern pressings.",
            Tau1_us     = 3180, Tau2_us = 318, Tau3_us = 75,
        };

        /// <summary>
        /// The list holds 17 curves with RIAA first. That entry is the same instance as the RIAA
        /// field, so a reference comparison against RIAA finds it. Several entries share identical
        /// constants, such as Mercury and AES, so their Name is the only thing that tells them
        /// apart. Readonly fixes only the field reference; entries can still be added to or removed
        /// from the list.
        /// </summary>
        public static readonly List<VinylEqCurve> AllCurves = new()
        {
            RIAA,

            new()
            {
                Name        = "Columbia LP",
                Era         = "1948–1954",
                Description = "Columbia Records microgroove LP. 500 Hz turnover, steep treble rolloff.",
                Tau1_us = 1590, Tau2_us = 318, Tau3_us = 100,
            },
            new()
            {
                Name        = "RCA Victor (Old Orthophonic)",
                Era         = "1947–1952",
                Description = "RCA's early LP curve before adopting New Orthophonic.",
                Tau1_us = 1590, Tau2_us = 318, Tau3_us = 100,
            },
            new()
            {
                Name        = "RCA Victor (New Orthophonic)",
                Era         = "1953–1954",
                Description = "Proto-RIAA. Very close to the final RIAA standard.",
                Tau1_us = 3180, Tau2_us = 318, Tau3_us = 75,
            },
            new()
            {
                Name        = "Capitol",
                Era         = "1949–1954",
                Description = "Capitol Records. Similar to FFRR with 400 Hz turnover.",
                Tau1_us = 1590, Tau2_us = 318, Tau3_us = 50,
            },
            new()
            {
                Name        = "Mercury",
                Era         = "1950–1954",
                Description = "Mercury Records. Close to AES curve.",
                Tau1_us = 2480, Tau2_us = 398, Tau3_us = 100,
            },
            new()
            {
                Name        = "AES (1951)",
                Era         = "1951–1954",
                Description = "Audio Engineering Society. 400 Hz turnover, −12 dB at 10 kHz.",
                Tau1_us = 2480, Tau2_us = 398, Tau3_us = 100,
            },
            new()
            {
                Name        = "NAB / NARTB",
                Era         = "1942–1954",
                Description = "National Association of Broadcasters. Transcription disc standard.",
                Tau1_us = 3180, Tau2_us = 318, Tau3_us = 100,
            },
            new()
            {
                Name        = "Decca FFRR",
                Era         = "1944–1958",
                Description = "Full Frequency Range Recording. UK Decca and US London.",
                Tau1_us = 1590, Tau2_us = 318, Tau3_us = 50,
            },
            new()
            {
                Name        = "EMI / Columbia (UK)",
                Era         = "1948–1955",
                Description = "EMI group labels including HMV and Columbia (UK).",
                Tau1_us = 2500, Tau2_us = 250, Tau3_us = 100,
            },
            new()
            {
                Name        = "CCIR",
                Era         = "1951–1960s",
                Description = "European broadcast standard. No defined treble rolloff.",
                Tau1_us = 3180, Tau2_us = 318, Tau3_us = 0,
            },
            new()
            {
                Name        = "Deutsche Grammophon",
                Era         = "1950–1960",
                Description = "DG. European orchestral recordings. CCIR-based.",
                Tau1_us = 3180, Tau2_us = 450, Tau3_us = 50,
            },
            new()
            {
                Name        = "Telefunken",
                Era         = "1950–1960",
                Description = "Telefunken label. Close to CCIR.",
                Tau1_us = 3180, Tau2_us = 450, Tau3_us = 50,
            },
            new()
            {
                Name        = "78 RPM (acoustic, ~flat)",
                Era         = "pre-1925",
                Description = "Acoustic recordings. Minimal equalization.",
                Tau1_us = 500, Tau2_us = 100, Tau3_us = 50,
            },
            new()
            {
                Name        = "78 RPM Victor (electric)",
                Era         = "1925–1947",
                Description = "Victor electric 78s. Moderate bass boost.",
                Tau1_us = 1590, Tau2_us = 318, Tau3_us = 100,
            },
            new()
            {
                Name        = "78 RPM Columbia (electric)",
                Era         = "1925–1948",
                Description = "Columbia electric 78s.",
                Tau1_us = 1590, Tau2_us = 398, Tau3_us = 100,
            },
            new()
            {
                Name        = "BSI (British Standard 1928)",
                Era         = "1933–1950s",
                Description = "British Standards Institution. Early standardization attempt.",
                Tau1_us = 3180, Tau2_us = 450, Tau3_us = 50,
            },
        };
    }
}
