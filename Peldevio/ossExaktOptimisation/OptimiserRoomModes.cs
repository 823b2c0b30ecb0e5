/*
 * Models the low-frequency response of a rectangular room and turns its strongest room modes into
 * bell EQ filters. Room derives wall absorption from SurfaceAbsorption, then the reverberation
 * time, two frequency limits, and the frequency and Q of every mode with indices 0 to 7 on each
 * axis. RoomPressure takes those modes, the sources' positions and filters and the receiver's
 * position, and gives total and direct sound level at any frequency. OptimiserRoomModes samples
 * that total level, finds its peaks, keeps the ones well above the direct sound, matches each to a
 * nearby computed mode and stores a cutting filter for it in Modes.
 */
using System;
using System.Collections.Generic;
using Peldevio.ossExaktEngine;
using Peldevio.ossExaktXml;
using FilterBell = Peldevio.ossExaktEngine.FilterBell;

namespace Peldevio.ossExaktOptimisation
{
    //-------------------------------------------------------------------------------
    //  Calculate and describe the Room Modes in terms of EQFilters 
    //-------------------------------------------------------------------------------

    //-------------------------------------------------------------------------------
    public class OptimiserRoomModes
    {
        /// <summary>
        /// Empty when the room has a zero dimension, there are no sources, or FrequencyLimit1 is 16
        /// Hz or less; otherwise one entry per accepted peak.
        /// </summary>
        public Mode[] Modes { get; private set; }

        public OptimiserRoomModes(double aX, double aY, double aZ, SurfaceAbsorption aSurfaceAbsorptionX1, SurfaceAbsorption aSurfaceAbsorptionX2, SurfaceAbsorption aSurfaceAbsorptionY1, SurfaceAbsorption aSurfaceAbsorptionY2, SurfaceAbsorption aSurfaceAbsorptionZ1, SurfaceAbsorption aSurfaceAbsorptionZ2, RoomPressureSource[] aSources, RoomPressureReceiver aReceiver)
        {
            // A zero dimension would divide by zero in the mode and volume formulas, and with no
            // sources there is nothing to sum, so both cases give no modes.
            if (aX == 0 || aY == 0 || aZ == 0 || aSources.Length == 0)
            {
                this.Modes = new Mode[0];
                return;
            }
            Room lRoom = new Room(aX, aY, aZ, aSurfaceAbsorptionX1, aSurfaceAbsorptionX2, aSurfaceAbsorptionY1, aSurfaceAbsorptionY2, aSurfaceAbsorptionZ1, aSurfaceAbsorptionZ2);
            RoomPressure lRoomPressure = new RoomPressure(lRoom, aSources, aReceiver);

            // Initialise expermental pressure curve.
            const double lFr1 = 16;
            // The search range runs from 16 Hz up to the room's FrequencyLimit1, capped at 80 Hz;
            // a room whose limit is at or below 16 Hz has no range and so no modes.
            double lFr2 = Math.Min(lRoom.FrequencyLimit1, 80);
            if (lFr1 >= lFr2)
            {
                this.Modes = new Mode[0];
                return;
            }
            const double lFrU = 0.01;
            // Example: lFr2 = 80 gives (80 + 1 − 16) / 0.01, about 6500 steps of 0.01 Hz from 16
            // Hz, which runs about 1 Hz past lFr2.
            int lCount = (int)((lFr2 + 1 - lFr1)/lFrU);
            // Only the total level is sampled here; the direct level is computed again below for
            // each peak.
            LinearInterpolator lPressure = new LinearInterpolator
                (
                    delegate(double f)
                    {
                        double lPressureTotal, lPressureDirect;
                        lRoomPressure.Pressure(f, out lPressureTotal, out lPressureDirect);
                        return lPressureTotal;
                    }
                , lCount, lFr1, lFrU
                );
            // The first and second derivatives of the sampled curve are what ExtremaFinder uses to
            // locate its maxima, each of which is then treated as a frequency.
            Differentiator lPressure1 = new Differentiator(lPressure);
            Differentiator lPressure2 = new Differentiator(lPressure1);
            ExtremaFinder lExtrema = new ExtremaFinder(lPressure1, lPressure2);
            double[] lMaxima = lExtrema.Maxima;

            var lModes = new List<Mode>();

            foreach (double lFrequency in lMaxima)
            {
                double lPressureTotal, lPressureDirect;
                lRoomPressure.Pressure(lFrequency, out lPressureTotal, out lPressureDirect);
                // A peak is dropped when the total level is less than 6 dB above the direct sound
                // alone: total 68 dB over direct 64 dB is skipped, total 72 dB over direct 64 dB
                // is kept.
                if ((lPressureTotal - lPressureDirect) < 6)
                {
                    continue;
                }
                var lRoomModes = new List<Room.Mode>();
                // A computed mode matches the peak when it lies within 1 Hz of it and the total
                // level at the mode's own frequency is within 1.5 dB of the peak's level; several
                // modes may match, or none.
                foreach (Room.Mode lRoomMode in lRoom.Modes)
                {
                    double lPressureTotal1, lPressureDirect1;
                    lRoomPressure.Pressure(lRoomMode.FrequencyHz, out lPressureTotal1, out lPressureDirect1);

                    double lDelta = Math.Abs(lFrequency - lRoomMode.FrequencyHz);
                    double lDeltaPressure = Math.Abs(lPressureTotal - lPressureTotal1);
                    if (lDelta < 1 && lDeltaPressure < 1.5)
                    {
                        lRoomModes.Add(lRoomMode);
                    }
                }
                if (lRoomModes.Count > 0)
                {
                    // Ascending Q puts the broadest matching mode first, and only that one becomes
                    // a filter.
                    lRoomModes.Sort(delegate(Room.Mode x, Room.Mode y)
                                        {
                                            if (x.Q < y.Q)
                                            {
                                                return -1;
                                            }
                                            if (x.Q > y.Q)
                                            {
                                                return 1;
                                            }
                                            return 0;
                                        });
                    double lPressureTotal1, lPressureDirect1;
                    lRoomPressure.Pressure(lRoomModes[0].FrequencyHz, out lPressureTotal1, out lPressureDirect1);
                    // The gain is direct minus total level at the chosen mode's frequency, so it
                    // is negative where the room boosts: total 72 dB over direct 62 dB gives a −10
                    // dB bell centred on the mode, with the mode's Q.
                    var lFilter = new FilterBell(lRoomModes[0].FrequencyHz, lRoomModes[0].Q, lPressureDirect1 - lPressureTotal1);
                    lModes.Add(new Mode(lFilter, lRoomModes[0].Nx, lRoomModes[0].Ny, lRoomModes[0].Nz));
                }
            }
            this.Modes = lModes.ToArray();
        }

        public class Mode
        {
            public Mode(FilterBell aFilter, uint aNx, uint aNy, uint aNz)
            {
                this.Filter = aFilter;
                // Order holds the mode's index along each axis, as taken from Room.Mode.
                this.Order = new VectorUint {X = aNx, Y = aNy, Z = aNz};
            }

            public Mode(FilterBell aFilter)
            {
                this.Filter = aFilter;
                // This constructor carries no axis indices, so Order is null and readers of Order
                // must allow for that.
                this.Order = null;
            }

            public FilterBell Filter { get; private set; }
            public VectorUint Order { get; private set; }
        }
    }

    //-------------------------------------------------------------------------------
    public class SurfaceAbsorption
    {
        public SurfaceAbsorption(double aAverageAbsorption, IEnumerable<Feature> aFeatures)
        {
            iAverageAbsorption = aAverageAbsorption;
            iFeatures = aFeatures;
        }

        /// <summary>
        /// Total absorption of one wall of aSurfaceArea: each feature counts over its width ×
        /// height with its own coefficient, the rest of the wall with the average; a 10 m² wall at
        /// 0.3 with one 2 × 1 window at 0.1 gives 0.2 + 8 × 0.3 = 2.6.
        /// </summary>
        public double Absorption(double aSurfaceArea)
        {
            double lAbsorption = 0;
            double lFeatureArea = 0;
            foreach (Feature lFeature in this.iFeatures)
            {
                lAbsorption += lFeature.Width * lFeature.Height * lFeature.AverageAbsorption;
                lFeatureArea += lFeature.Width*lFeature.Height;
            }
            lAbsorption += (aSurfaceArea - lFeatureArea) * iAverageAbsorption;
            return lAbsorption;
        }

        public class Feature
        {
            public Feature(double aWidth, double aHeight, double aAverageAbsorption)
            {
                this.Width = aWidth;
                this.Height = aHeight;
                this.AverageAbsorption = aAverageAbsorption;
            }

            public double Width { get; private set; }
            public double Height { get; private set; }
            public double AverageAbsorption { get; private set; }
        }

        private double iAverageAbsorption;
        private IEnumerable<Feature> iFeatures;
    }

    //-------------------------------------------------------------------------------
    //  Calculates the parameters of a three-dimensional rectangular room, 
    //  in terms of Mode frequencies, and Q factors.
    //-------------------------------------------------------------------------------
    public class Room
    {
        //-------------------------------------------------------------------------------
        public Room(double aX, double aY, double aZ, SurfaceAbsorption aSurfaceAbsorptionX1, SurfaceAbsorption aSurfaceAbsorptionX2, SurfaceAbsorption aSurfaceAbsorptionY1,
                    SurfaceAbsorption aSurfaceAbsorptionY2, SurfaceAbsorption aSurfaceAbsorptionZ1, SurfaceAbsorption aSurfaceAbsorptionZ2)
        {
            this.X = aX;
            this.Y = aY;
            this.Z = aZ;
            // Each axis pairs its two opposite walls, which share one area, so the X walls use Y ×
            // Z; these three sums feed T60 and the modal damping in RoomPressure.
            this.SurfaceAbsorptionX = aSurfaceAbsorptionX1.Absorption(Y*Z) + aSurfaceAbsorptionX2.Absorption(Y*Z);
            this.SurfaceAbsorptionY = aSurfaceAbsorptionY1.Absorption(X*Z) + aSurfaceAbsorptionY2.Absorption(X*Z);
            this.SurfaceAbsorptionZ = aSurfaceAbsorptionZ1.Absorption(X*Y) + aSurfaceAbsorptionZ2.Absorption(X*Y);

            // The frequency limits depend on T60 and therefore on the absorptions set just above;
            // FrequencyLimit2 uses twice T60 in the same expression. FrequencyLimit1 caps the peak
            // search in OptimiserRoomModes, and twice FrequencyLimit2 caps the modes RoomPressure
            // keeps.
            double f = this.SurfaceArea * RoomConstants.SpeedOfSound / (16 * this.Volume);
            this.FrequencyLimit1 = Math.Sqrt(f*f - (EdgeLength/2752 - this.T60)*(4.0707584e+07 / (4 * Math.PI * this.Volume)) ) - f;
            this.FrequencyLimit2 = Math.Sqrt(f*f - (EdgeLength/2752 - 2*this.T60)*(4.0707584e+07 / (4 * Math.PI * this.Volume)) ) - f;

            var lList = new List<Mode>();

            // Every index triple from 0 to 7 gives 8 × 8 × 8 = 512 modes, including (0, 0, 0) at 0
            // Hz with Q 0.
            const uint n = 8;
            for (uint nx = 0 ; nx < n ; nx++)
            {
                for (uint ny = 0 ; ny < n ; ny++)
                {
                    for (uint nz = 0 ; nz < n ; nz++)
                    {
                        // Example: X = 5 m and mode (1, 0, 0) give 172 × √(1/25) = 34.4 Hz; with
                        // T60 = 0.5 s its Q is 34.4 × 0.5 / 2.2 ≈ 7.8.
                        double fq = 172 * Math.Sqrt((nx*nx)/(X*X) + (ny*ny)/(Y*Y) + (nz*nz)/(Z*Z));
                        double Q = (fq*T60 / 2.2);
                        lList.Add(new Mode(nx, ny, nz, fq, Q));
                    }
                }
            }

            // Modes must stay in ascending frequency order, because RoomPressure cuts its list at
            // the first mode above its limit and relies on every later one being higher.
            lList.Sort((Mode x, Mode y) => Comparer<double>.Default.Compare(x.FrequencyHz, y.FrequencyHz) );
            Modes = lList.ToArray();
        }

        //-------------------------------------------------------------------------------
        public double X { get; private set; } 
        public double Y { get; private set; } 
        public double Z { get; private set; }

        //-------------------------------------------------------------------------------
        public double Volume { get { return X * Y * Z; } }
        public double SurfaceAreaX { get { return 2 * Y * Z; } }
        public double SurfaceAreaY { get { return 2 * Z * X; } }
        public double SurfaceAreaZ { get { return 2 * X * Y; } }
        public double SurfaceArea { get { return SurfaceAreaX + SurfaceAreaY + SurfaceAreaZ; } }
        public double EdgeLength { get { return 4 * (X + Y + Z); } }
        public double SurfaceAbsorptionX { get; private set; } 
        public double SurfaceAbsorptionY { get; private set; } 
        public double SurfaceAbsorptionZ { get; private set; } 
        public double SurfaceAbsorption { get { return SurfaceAbsorptionX + SurfaceAbsorptionY + SurfaceAbsorptionZ; } }

    //-------------------------------------------------------------------------------
    //  Calculate Sabine time
    //-------------------------------------------------------------------------------
        public double T60 
        { 
            get 
            {
                // Zero total absorption makes this infinite; more absorption shortens it and so
                // lowers every mode's Q.
                return 0.161 * Volume / SurfaceAbsorption;
            }
        }

        public double FrequencyLimit1 { get; private set; }
        public double FrequencyLimit2 { get; private set; }

        public Mode[] Modes { get; private set; }

        public class Mode
        {
            public Mode(uint aNx, uint aNy, uint aNz, double aFrequencyHz, double aQ)
            {
                Nx = aNx;
                Ny = aNy;
                Nz = aNz;
                FrequencyHz = aFrequencyHz;
                Q = aQ;
            }

            public uint Nx { get; private set; }
            public uint Ny { get; private set; }
            public uint Nz { get; private set; }
            public double FrequencyHz { get; private set; }
            public double Q { get; private set; }
        }

    }
    // End Room
    //-------------------------------------------------------------------------------


    //-------------------------------------------------------------------------------
    //  Calculates acoustic pressure within the room from one or more sources at a 
    //  receiver position. Each source can be routed through an arbitrary filter 
    //  (which may contain zerosor poles).
    //-------------------------------------------------------------------------------
    public class RoomPressure
    {
        private readonly Room iRoom;
        private readonly RoomPressureSource[] iSources;
        /// <summary>
        /// Distance from each source to the receiver, indexed like iSources; it sets both the phase
        /// and the level of that source's direct sound.
        /// </summary>
        private readonly double[] iSourceReceiverDists;
        /// <summary>
        /// Precomputed terms for the kept modes only, those up to twice FrequencyLimit2.
        /// </summary>
        private readonly ModeInfo[] iModeInfos;


        /// <summary>
        /// iF1 scales every modal sum by the room volume, and iF2 gives each source's direct-sound
        /// magnitude from its distance; both are fixed at construction.
        /// </summary>
        private readonly double iF1;
        private readonly double[] iF2;


        //-------------------------------------------------------------------------------
        //  Restructure parameters for quick evaluation of functions.
        //-------------------------------------------------------------------------------
        public class ModeInfo
        {
            public Room.Mode Mode { get; set; }

            public uint Epsilon { get; set; }
            public double Damping{ get; set; }
            public double[] SourceSpatialDistribution { get; set; }
            public double ReceiverSpatialDistribution { get; set; }
            /// <summary>
            /// Pressure combines A for a source with B and Wn2 into that mode's contribution A / (B
            /// + j(Wn2 − ω²)).
            /// </summary>
            public double[] A { get; set; }
            public double B { get; set; }
            public double Wn { get; set; }
            public double Wn2 { get; set; }
        }

        //-------------------------------------------------------------------------------
        public RoomPressure(Room aRoom, RoomPressureSource[] aSources, RoomPressureReceiver aReceiver)
        {
            this.iRoom = aRoom;
            this.iSources = aSources;
            this.iSourceReceiverDists = new double[this.iSources.Length];
            for (int lSource = 0 ; lSource < this.iSources.Length ; lSource++)
            {
                double lx = this.iSources[lSource].X - aReceiver.X;
                double ly = this.iSources[lSource].Y - aReceiver.Y;
                double lz = this.iSources[lSource].Z - aReceiver.Z;
                this.iSourceReceiverDists[lSource] = Math.Sqrt(lx*lx + ly*ly + lz*lz);
            }

            var lList = new List<ModeInfo>();

            foreach (Room.Mode lMode in this.iRoom.Modes)
            {
                var lModeInfo = new ModeInfo();
                lModeInfo.Mode = lMode;
                // Each axis factor is 1 for a zero index and 2 otherwise, so Epsilon is 1, 2, 4 or
                // 8; mode (1, 0, 2) gives 2 × 1 × 2 = 4.
                var lEpsilon_nx = (uint)((lMode.Nx == 0) ? 1 : 2);
                var lEpsilon_ny = (uint)((lMode.Ny == 0) ? 1 : 2);
                var lEpsilon_nz = (uint)((lMode.Nz == 0) ? 1 : 2);
                lModeInfo.Epsilon = lEpsilon_nx * lEpsilon_ny * lEpsilon_nz;
                // The same factors weight each axis's absorption, so walls facing a non-zero index
                // count double; damping rises with absorption and falls with room volume.
                lModeInfo.Damping = RoomConstants.SpeedOfSound / (8 * aRoom.Volume) * (lEpsilon_nx * aRoom.SurfaceAbsorptionX + lEpsilon_ny * aRoom.SurfaceAbsorptionY + lEpsilon_nz * aRoom.SurfaceAbsorptionZ) / 2;

                lModeInfo.SourceSpatialDistribution = new double[this.iSources.Length];
                for (int lSource = 0 ; lSource < this.iSources.Length ; lSource++)
                {
                    // The mode's cosine shape at each source: a zero index on an axis gives 1
                    // there, and a source on a node of the mode gives 0, so that source does not
                    // excite it.
                    lModeInfo.SourceSpatialDistribution[lSource] =
                        Math.Cos(lMode.Nx * Math.PI * this.iSources[lSource].X / aRoom.X) *
                        Math.Cos(lMode.Ny * Math.PI * this.iSources[lSource].Y / aRoom.Y) *
                        Math.Cos(lMode.Nz * Math.PI * this.iSources[lSource].Z / aRoom.Z) ;
                }

                lModeInfo.ReceiverSpatialDistribution =
                        Math.Cos(lMode.Nx * Math.PI * aReceiver.X / aRoom.X) *
                        Math.Cos(lMode.Ny * Math.PI * aReceiver.Y / aRoom.Y) *
                        Math.Cos(lMode.Nz * Math.PI * aReceiver.Z / aRoom.Z);

                lModeInfo.Wn = 2 * Math.PI * lModeInfo.Mode.FrequencyHz;
                lModeInfo.Wn2 = lModeInfo.Wn * lModeInfo.Wn;
                lModeInfo.B = 2 * lModeInfo.Wn * lModeInfo.Damping;
                lModeInfo.A = new double[this.iSources.Length];
                for (int lSource = 0 ; lSource < this.iSources.Length ; lSource++)
                {
                    // A couples source, mode and receiver, is zero when either one sits on a node,
                    // and takes its sign from the two cosine products.
                    lModeInfo.A[lSource] = lModeInfo.Epsilon * lModeInfo.SourceSpatialDistribution[lSource] * lModeInfo.ReceiverSpatialDistribution;
                }
                lList.Add(lModeInfo);
            }

            // Retain only the modes of interest
            double lFMax = 2 * this.iRoom.FrequencyLimit2;
            // Since iRoom.Modes is sorted by frequency, cutting at the first mode above lFMax
            // drops every higher one; when none exceeds it the whole list is kept.
            for (int i = 0 ; i < lList.Count ; i++)
            {
                if (lList[i].Mode.FrequencyHz > lFMax)
                {
                    lList = lList.GetRange(0, i);
                    break;
                }
            }

            this.iModeInfos = lList.ToArray();

            this.iF1 = 142760 / (Math.Sqrt(2)*iRoom.Volume);

            this.iF2 = new double[this.iSources.Length];
            for (int lSource = 0 ; lSource < this.iSources.Length ; lSource++)
            {
                this.iF2[lSource] = RoomConstants.AirDensity / (4 * Math.PI * this.iSourceReceiverDists[lSource] * Math.Sqrt(2));
            }
        }

        //-------------------------------------------------------------------------------
        public void Pressure(double aFrequency, out double aPressureTotal, out double aPressureDirect)
        {
            double lWave = 2 * Math.PI * aFrequency;
            double lWave2 = lWave*lWave;

            double lRealTotal = 0;
            double lImagTotal = 0;
            double lRealDirect = 0;
            double lImagDirect = 0;

            // Sum over all modes (for each source)
            for (int lSource = 0 ; lSource < this.iSources.Length ; lSource++)
            {
                double lRealModalSum = 0;
                double lImagModalSum = 0;
                // Reevaluate real and imaginary parts of sum
                foreach (ModeInfo lModeInfo in this.iModeInfos)
                {
                    double A = lModeInfo.A[lSource];
                    double B = lModeInfo.B;
                    double C = lModeInfo.Wn2 - lWave2;
                    double D = A / (B * B + C * C);
                    lRealModalSum += B * D;
                    lImagModalSum -= C * D;
                }
                lRealModalSum *= this.iF1;
                lImagModalSum *= this.iF1;

                double lF2 = this.iF2[lSource];
                // This source's direct sound has magnitude lF2 and a phase set by k = ω·r / c,
                // where r is the source-to-receiver distance.
                double k = lWave*this.iSourceReceiverDists[lSource] / RoomConstants.SpeedOfSound;
                double lRealDirectRadiation = Math.Sin(k) * lF2;
                double lImagDirectRadiation = -Math.Cos(k) * lF2;

                Complex lNumer, lDenom;
                iSources[lSource].Filter.Transfer(aFrequency, out lNumer, out lDenom);
                // The Magnitude2 of the source's filter at aFrequency scales both its modal and
                // its direct parts, so a filter that cuts a source lowers its room and direct
                // contributions alike.
                double lFmag = (lNumer / lDenom).Magnitude2;

                lRealTotal += lFmag * lRealModalSum;
                lImagTotal += lFmag * lImagModalSum;
                lRealDirect += lFmag * lRealDirectRadiation;
                lImagDirect += lFmag * lImagDirectRadiation;
            }

            // Normalise, convert to SPL in dB
            double lReal = (lRealTotal + lRealDirect) / this.iSourceReceiverDists.Length;
            double lImag = (lImagTotal + lImagDirect) / this.iSourceReceiverDists.Length;

            double lRealDirect2 = lRealDirect / this.iSourceReceiverDists.Length;
            double lImagDirect2 = lImagDirect / this.iSourceReceiverDists.Length;

            // Each level is 10·log10 of a squared magnitude, in dB; a zero magnitude gives
            // negative infinity.
            aPressureTotal = 10 * Math.Log10(lReal * lReal + lImag * lImag);
            aPressureDirect = 10 * Math.Log10(lRealDirect2 * lRealDirect2 + lImagDirect2 * lImagDirect2);
        }
    }
    // End RoomPressure
    //-------------------------------------------------------------------------------
}
