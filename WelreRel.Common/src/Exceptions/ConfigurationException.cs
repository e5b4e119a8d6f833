/*
 * An exception type that only passes a message to System.Exception.
 */
using System;

namespace WelreRel.Common.Exceptions {
  public class ConfigurationException : System.Exception {
    public ConfigurationException(string msg)
      : base(msg) {
    }
  }
}
