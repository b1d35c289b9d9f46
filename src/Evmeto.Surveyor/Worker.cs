/*
 * A BackgroundWorker that also carries an error flag, an error message and an integer generation
 * type for its caller.
 */
using System.ComponentModel;
using Evmeto.Surveyor.Library.Configuration;
using Evmeto.Surveyor.Library.Opalis;
using Evmeto.Surveyor.Library.Visio;

namespace Evmeto.Surveyor
{
    public class Worker : BackgroundWorker
    {

        public Worker() { }

        public bool ErrorOccurred { get; set; }
        public string ErrorMessage { get; set; }
        public int GenerateType { get; set; }
    }
}
