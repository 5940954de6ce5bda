/*
 * Runs a delegate, with or without a return value, under the identity recorded by
 * WindowsIdentityRecorder. The impersonation is disposed when the delegate returns or throws.
 */
using System;
using Docker.Core;

namespace Docker.Backend
{
  public class BackendUserImpersonator : IUserImpersonator
  {
    private readonly WindowsIdentityRecorder _identityRecorder;

    public BackendUserImpersonator(WindowsIdentityRecorder identityRecorder)
    {
      _identityRecorder = identityRecorder;
    }

    public T AsUser<T>(Accessor<T> accessor)
    {
      using (_identityRecorder.Impersonate())
      {
        return accessor();
      }
    }

    public void AsUser(Action action)
    {
      using (_identityRecorder.Impersonate())
      {
        action();
      }
    }
  }
}
