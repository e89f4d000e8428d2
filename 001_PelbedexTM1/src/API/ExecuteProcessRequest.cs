/*
 * Request body for running a server process with named parameter values.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using RestSharp;

namespace Pelbedex.TM1.API
{
    public class ExecuteProcessRequest
    {
        public List<ExecuteProcessParameter> Parameters { get; set; }
    }
}
