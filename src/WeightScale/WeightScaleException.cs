/*
 * Exception carrying only a message, for failures in the weight-scale code.
 */
using System;

namespace telmeren.Hardware.WeightScale
{
    public class WeightScaleException : Exception
    {
        public WeightScaleException(string message) : base(message)
        { }
    }
}
