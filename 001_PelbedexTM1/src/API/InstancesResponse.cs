/*
 * Wrapped instance list that Load deserializes for admin service versions 2.4 and later.
 */
using System;
using System.Collections.Generic;

namespace Pelbedex.TM1.API
{
    public class InstancesResponse
    {
        public List<Instance> Instances { get; set; }
        public List<Object> Errors { get; set; }
    }
}
