/*
 * Result envelope for release API calls. It carries success, HTTP status, server error details and
 * the raw body instead of throwing. Requests first produce a string result, and Convert then
 * rewraps it with a parsed value of another type while keeping every other field.
 */
using System;

namespace TorreBex.Services
{
    internal sealed class ReleaseApiResult<T>
    {
        public bool Success { get; private set; }
        public T Value { get; private set; }
        public int StatusCode { get; private set; }
        public string ErrorCode { get; private set; }
        public string Message { get; private set; }
        public string CurrentPublicVersion { get; private set; }
        internal string RawBody { get; private set; }

        /// <summary>
        /// RawBody is filled only when T is string. That lets a string result be converted later
        /// and still expose its body.
        /// </summary>
        internal static ReleaseApiResult<T> Succeeded(int statusCode, T value)
        {
            return new ReleaseApiResult<T>
            {
                Success = true,
                StatusCode = statusCode,
                Value = value,
                RawBody = value as string
            };
        }

        internal static ReleaseApiResult<T> Failed(
            int statusCode,
            string errorCode,
            string message,
            string currentPublicVersion = null,
            string rawBody = null)
        {
            return new ReleaseApiResult<T>
            {
                Success = false,
                StatusCode = statusCode,
                ErrorCode = errorCode,
                Message = message,
                CurrentPublicVersion = currentPublicVersion,
                RawBody = rawBody
            };
        }

        /// <summary>
        /// Copies every field, including RawBody and failure details, so a failed call stays failed
        /// after conversion.
        /// </summary>
        internal ReleaseApiResult<TNext> Convert<TNext>(TNext value)
        {
            return new ReleaseApiResult<TNext>
            {
                Success = Success,
                Value = value,
                StatusCode = StatusCode,
                ErrorCode = ErrorCode,
                Message = Message,
                CurrentPublicVersion = CurrentPublicVersion,
                RawBody = RawBody
            };
        }
    }
}
