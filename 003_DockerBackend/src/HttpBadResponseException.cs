/*
 * Carries a failed HTTP response's status code and body text.
 */
using System;

namespace Docker.Backend
{
  public class HttpBadResponseException : Exception
  {
    public int StatusCode { get; set; }

    public string Content { get; set; }
  }
}
