/*
 * Reduces a list of measurements to a target count while keeping its shape. DownSample returns
 * null or small input unchanged and otherwise runs Largest-Triangle-Three-Buckets. That method
 * keeps the first and last points and picks one point per middle bucket, the one with the largest
 * triangle against the previous pick and the next bucket's average. Naive instead takes evenly
 * spaced points.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Tuner.Utils;

internal static class DownSampler
{
    public enum DownSamplingAlgorithm
    {
        LargestTriangleBucket,
        Average,
        MinMax
    }

    internal static List<Measurement> DownSample(List<Measurement> data, int targetPoints, DownSamplingAlgorithm algorithm = DownSamplingAlgorithm.LargestTriangleBucket)
    {
        // Returns the same list instance when no reduction is needed, so reaching LTTB means
        // data.Count exceeds targetPoints.
        if (data == null || data.Count <= targetPoints) return data;
        switch (algorithm)
        {
            case DownSamplingAlgorithm.LargestTriangleBucket:
                return LTTB(data, targetPoints);
        }

        // Average, MinMax and any other value throw.
        throw new ArgumentException("Unsupported algorithm");
    }

    static List<Measurement> LTTBD(List<Measurement> data, int threshold)
    {
        var buckets = InitializeBuckets(data, threshold);

        var it = 0;
        while (it++ < 100)
        {
            
        }
        
        return data;
    }

    static List<Bucket> InitializeBuckets(List<Measurement> data, int threshold)
    {
        var buckets = new List<Bucket>();
        buckets.Add(new Bucket() { Points = [data[0]] });

        // Splits the middle points with integer division. Example: 105 points and threshold 12
        // give pointsPer 103/10 = 10, so the ten middle buckets take indices 1 to 100.
        int pointsPer = (data.Count - 2) / (threshold - 2);
        var i = 1;
        for (var t = 0; t < threshold - 2; t++)
        {
            var bkt = new Bucket();
            for (int s = 0; s < pointsPer && i < data.Count - 1; s++)
            {
                bkt.Points.Add(data[i++]);
            }

            buckets.Add(bkt);
        }

        buckets.Add(new Bucket() { Points = [data[data.Count - 1]] });
        return buckets;
    }

    /// <summary>
    /// Sum of squared deviations from the mean of Value; null or empty input gives 0.
    /// </summary>
    static float CalculateSSE(List<Measurement> data)
    {
        if (data == null || data.Count == 0) return 0;

        var mean = (float)data.Average(m => m.Value);
        return (float)data.Sum(m => Math.Pow(m.Value - mean, 2));
    }

    class Bucket
    {
        public List<Measurement> Points { get; set; }
        public float SSE { get; set; }

        public Bucket()
        {
            Points = new List<Measurement>();
        }
    }

    static List<Measurement> LTTB(List<Measurement> data, int threshold)
    {
        var result = new List<Measurement>();
        result.Add(data[0]);

        // Points per middle bucket, with its fraction, so the buckets reach the last point.
        // Example: 105 points, threshold 12 gives 103/10 = 10.3.
        double pps = (double)(data.Count - 2) / (threshold - 2);
        var ind = 0;
        // Middle bucket ib spans indices ib * pps + 1 up to (ib + 1) * pps, so the first middle
        // bucket starts right after the first point and the last one ends before the last point.
        for (var ib = 0; ib < threshold - 2; ib++)
        {
            // The next bucket's average index and value form the triangle's third corner. Since
            // data.Count exceeds threshold, pps is above 1 and every bucket holds at least one
            // point, so cnt is not 0.
            var nextStart = (int)(Math.Floor((ib + 1) * pps) + 1);
            var nextEnd = (int)(Math.Floor((ib + 2) * pps) + 1);
            // The last next-range is clamped to the list end. Example: 105 points, pps 10.3 and ib
            // 9 give 104 to 114, clamped to 105, so only the last point is averaged.
            nextEnd = Math.Min(nextEnd, data.Count);
            double avgD = 0, avgM = 0;

            var cnt = nextEnd - nextStart;
            for (var j = nextStart; j < nextEnd; j++)
            {
                avgD += j;
                avgM += data[j].Value;
            }

            avgD /= cnt;
            avgM /= cnt;

            var bucketStart = (int)(Math.Floor(ib * pps) + 1);
            var bucketEnd = (int)(Math.Floor((ib + 1) * pps) + 1);
            // Example: with pps 10.3, ib 0 covers indices 1 to 10 and ib 9 covers 93 to 103.
            bucketEnd = Math.Min(bucketEnd, data.Count - 1);

            var D0 = ind;
            var M0 = data[ind].Value;
            double maxArea = -1;
            var maxInd = bucketStart;

            for (var j = bucketStart; j < bucketEnd; j++)
            {
                // Twice the area is the absolute cross product of the previous pick (index D0,
                // value M0), candidate j and the next bucket's average. Indices serve as x
                // coordinates, not timestamps.
                var triangleArea = Math.Abs((D0 * (data[j].Value - avgM)
                    + j * (avgM - M0)
                    + avgD * (M0 - data[j].Value)) * 0.5);

                if (triangleArea > maxArea)
                {
                    maxArea = triangleArea;
                    maxInd = j;
                }
            }

            var middle = bucketStart + (bucketEnd - bucketStart) / 2;
            // The chosen measurement takes the timestamp of its bucket's middle element, which
            // changes that object in the caller's list as well.
            data[maxInd].CreatedAt = data[middle].CreatedAt;
            result.Add(data[maxInd]);
            // The chosen point becomes the first corner for the next bucket.
            ind = maxInd;
        }

        result.Add(data[data.Count - 1]);
        return result;
    }

    static List<Measurement> Naive(List<Measurement> data, int targetPoints = 30)
    {
        if (data == null || data.Count == 0)
            return new List<Measurement>();
        if (data.Count <= targetPoints)
            return data; // No downsampling needed if already low enough

        var result = new List<Measurement>();
        // Example: 91 points and target 10 give step 10, so indices 10 to 80 in steps of 10 sit
        // between the first and last points.
        double step = (double)(data.Count - 1) / (targetPoints - 1);

        // Add the first data point
        result.Add(data[0]);

        // Add points at regular intervals
        for (var i = 1; i < targetPoints - 1; i++)
        {
            int index = (int)Math.Round(i * step);
            result.Add(data[index]);
        }

        // Add the last data point
        result.Add(data[data.Count - 1]);

        return result;
    }
}
