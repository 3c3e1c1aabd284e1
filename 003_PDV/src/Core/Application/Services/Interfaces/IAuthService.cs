/*
 * Contract for logging in by email and password, returning a nullable Usuario.
 */
using PDV.Core.Domain.Entities;

namespace PDV.Core.Application.Services.Interfaces
{
    public interface IAuthService
    {
        Usuario? Login(string email, string senha);
    }
}
