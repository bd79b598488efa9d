/*
 * Orders circles by centre X and then Y, and integer pairs by first and then second item,
 * returning only -1, 0 or 1. The pair comparison is implemented explicitly, so it is reached only
 * through an IComparer<(int,int)> reference.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using OpenCvSharp;

namespace WeltaDor
{
    public class XComparer : IComparer<CircleSegment>, IComparer<(int,int)>
    {
        public int Compare(CircleSegment c1, CircleSegment c2)
        {
            //对于float亦是一样
            if (c1.Center.X - c2.Center.X != 0)
                return Math.Sign(c1.Center.X - c2.Center.X);
            else
                return Math.Sign(c1.Center.Y - c2.Center.Y);
        }
        int IComparer<(int, int)>.Compare((int,int) c1, (int,int) c2)
        {
            //对于float亦是一样
            if (c1.Item1 - c2.Item1 != 0)
                return Math.Sign(c1.Item1 - c2.Item1);
            else
                return Math.Sign(c1.Item2 - c2.Item2);
        }
    }
}
