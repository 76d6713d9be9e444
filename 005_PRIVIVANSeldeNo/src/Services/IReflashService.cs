/*
 * Flash takes a controller and a file; its state and messages arrive through the Status event as
 * ReflashState values.
 */
using PRIVIVAN.AlbeRix.Controllers;
using PRIVIVAN.AlbeRix.Service;
using System;

namespace PRIVIVAN.SeldeNo.Services
{
  public enum ReflashState
  {
    Idle,
    Running,
    Complete,
    Message,
    Error
  }

  public interface IReflashService : IService
  {
    event Action<ReflashStatus> Status;

    void Flash(IController controller, string file);
  }
}
