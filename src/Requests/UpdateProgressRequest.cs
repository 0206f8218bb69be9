/*
 * Turns a per-mille count into a percentage, so 425 becomes 42.5.
 */
using System;

namespace WinFileSearch.Requests
{
    class UpdateProgressRequest
    {
        public double Percentage { get; set; }

        public UpdateProgressRequest(int permille)
        {
            Percentage = Convert.ToDouble(permille) * 0.1;
        }
    }
}
