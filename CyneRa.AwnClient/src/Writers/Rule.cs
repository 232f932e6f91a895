#region Usings

using CyneRa.AwnCore;
using System;

#endregion Usings

namespace CyneRa.Writers
{
    /// <summary>
    /// Rule that holds a service.
    /// </summary>
    internal class Rule
    {
        #region Fields

        private bool disposed;
        private readonly AwnService service;
        private readonly CyneRa.Identifiers.InternalExpressionType expressionType;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Initializes a new instance with its service and expression type.
        /// </summary>
        public Rule(AwnService service, CyneRa.Identifiers.InternalExpressionType expressionType)
        {
            this.service = service;
            this.expressionType = expressionType;
        }

        /// <summary>
        /// Finalizes the instance.
        /// </summary>
        ~Rule()
        {
            // The finaliser passes false, so the service, a managed object, is left alone during
            // finalisation.
            Dispose(false);
        }

        #endregion Constructors

        #region Properties - Instance

        /// <summary>
        /// Gets the service of this instance.
        /// </summary>
        /// <returns>
        /// A AwnService .
        /// </returns>
        public AwnService Service { get { return this.service; } }

        #endregion Properties - Instance

        #region Methods - Instance - Public
        /// <summary>
        /// Gets the expression type.
        /// </summary>
        /// <returns>
        /// A InternalExpressionType .
        /// </returns>
        public Identifiers.InternalExpressionType GetExpressionType()
        {
            return this.expressionType;
        }

        #endregion Methods - Instance - Public

        #region Methods - Instance

        /// <summary>
        /// Releases the resources used by this instance.
        /// </summary>
        public void Dispose()
        {
            // After a direct dispose the finaliser is suppressed, so the cleanup runs once.
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose the given disposing.
        /// </summary>
        /// <param name="disposing">True to disposing.</param>
        protected virtual void Dispose(bool disposing)
        {
            // The service is disposed only on the first call made with disposing true.
            if (!this.disposed)
            {
                if (disposing)
                {
                    ((System.ComponentModel.Component)this.Service).Dispose();
                }
            }

            // The flag is set even when disposing is false, so a later call does not dispose the
            // service.
            this.disposed = true;
        }

        #endregion Methods - Instance
    }
}
