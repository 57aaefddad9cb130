/*
 * LayeredUserRepository combines several IUserRepository instances and routes each call by the
 * user's Type string, treating the injected order as priority. Add uses the first accepting
 * repository or throws UserTypeNotSupportedException. TryGetUserInfo asks repositories in order
 * until one finds the user. Update splits a batch by type and runs the groups' updates
 * concurrently.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Telvevan.Core
{
    public class UserTypeNotSupportedException : Exception
    {
        public UserTypeNotSupportedException()
            : base()
        { }
    }

    public class LayeredUserRepository : IUserRepository
    {
        private const string SUPPORTED_TYPE = "";
        private IEnumerable<IUserRepository> _layeredRepos;

        public LayeredUserRepository(IEnumerable<IUserRepository> layeredRepos)
        {
            _layeredRepos = layeredRepos;
        }

        public async Task Add(IUser user)
        {
            // Only the first repository whose IsSupported accepts the type receives the user; a
            // null repository list also ends in the exception below.
            var repo = _layeredRepos?.FirstOrDefault(r => r.IsSupported(user.Type));
            if (repo != null)
            {
                await repo.Add(user);
            }
            else
            {
                throw new UserTypeNotSupportedException();
            }
        }

        public bool IsSupported(string type)
        {
            return _layeredRepos.Any(repo => repo.IsSupported(type));
        }

        public bool TryGetUserInfo(string uid, out IUser user)
        {
            user = null;
            var itorLayeredRepo = _layeredRepos.GetEnumerator();
            // Stops at the first repository that reports success; if none does, the method returns
            // false.
            while (user == null && itorLayeredRepo.MoveNext())
            {
                if (itorLayeredRepo.Current.TryGetUserInfo(uid, out user))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// 根据适配器获取并更新用户（可能发生强制转也可能不会）
        /// </summary>
        /// <param name="user"></param>
        public async Task<bool> Update(IEnumerable<IUser> user)
        {
            var groupedLst = user.GroupBy(u => u.Type);
            List<Task<bool>> tasks = new List<Task<bool>>();
            System.Threading.Tasks.Parallel.ForEach(groupedLst, g =>
            {
                var repo = _layeredRepos.FirstOrDefault(r => r.IsSupported(g.Key));
                var task = repo?.Update(g);
                // List<T> is not thread-safe, so the lock serialises additions coming from the
                // parallel loop.
                lock (tasks)
                {
                    tasks.Add(task);
                }
            });
            var tasksArray = tasks.ToArray();
            Task.WaitAll(tasksArray);
            // True only when every group's update returned true. Task.WaitAll above rethrows any
            // group's failure as an AggregateException.
            return tasks.All(t => t.Result);
        }
    }
}
