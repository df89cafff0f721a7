using System;
using System.Linq;

namespace Zalnomex.VentaSmart.LectorBarras.Extensions
{
    /// <summary>
    /// Turns an exception chain into one readable text, following inner exceptions and every member
    /// of an AggregateException.
    /// </summary>
    internal static class ExceptionExtensions
    {
        internal static string GetRecursiveErrorMessage(this Exception ex)
        {
            // Verificamos si es una AggregateException y manejamos la recursividad
            return ex is AggregateException aggregateException
                ? HandleAggregateException(aggregateException)
                : HandleRegularException(ex);
        }

        /// <summary>
        /// An aggregate can hold several failures, so each inner exception is flattened on its own
        /// line under an "Inner Exceptions:" header.
        /// </summary>
        private static string HandleAggregateException(AggregateException aggregateException)
        {
            // Recorremos las excepciones internas de manera recursiva
            var innerErrors = string.Join(Environment.NewLine,
                aggregateException.InnerExceptions.Select(x => x.GetRecursiveErrorMessage()));

            return $"{aggregateException.Message}{Environment.NewLine}Inner Exceptions:{Environment.NewLine}{innerErrors}";
        }

        /// <summary>
        /// Only the single InnerException chain is followed here; recursion stops at the first
        /// exception without an inner one.
        /// </summary>
        private static string HandleRegularException(Exception ex)
        {
            // Si no hay excepción interna, simplemente devolvemos el mensaje
            if (ex.InnerException == null)
            {
                return ex.Message;
            }

            // Manejamos la excepción interna de forma recursiva
            var innerError = ex.InnerException.GetRecursiveErrorMessage();

            return $"{ex.Message}{Environment.NewLine}Inner Exception:{Environment.NewLine}{innerError}";
        }
    }
}
