/*
 * Holds only a list of ExecuteProcessParameter entries, named Parameters.
 */
using System.Collections.Generic;

namespace Pelbedex.TM1.API
{
    public class ExecuteProcessRequest
    {
        public List<ExecuteProcessParameter> Parameters { get; set; }

    }

}
