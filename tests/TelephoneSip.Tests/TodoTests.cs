using TelephoneSip.Data;
using Xunit;

namespace TelephoneSip.Tests;

/// <summary>To-do lists and their tasks in the database.</summary>
public sealed class TodoTests
{
    [Fact]
    public void TasksLiveInTheirListAndGoToTheTrashWithIt()
    {
        var todo = new TodoRepository(CallHistoryTests.NewDatabase());
        var clients = todo.SaveList(new TodoList { Name = " Clients " });
        var other = todo.SaveList(new TodoList { Name = "Bureau" });
        var call = new TodoTask { Title = "Rappeler Mme Martin", ListId = clients };
        todo.Save(call);
        todo.Save(new TodoTask { Title = "Commander du papier", ListId = other });

        Assert.Equal(["Clients", "Bureau"], todo.GetLists().Select(l => l.Name));
        todo.SetStatus(call, TodoTask.StatusDone);
        Assert.NotNull(todo.GetTask(call.Id)!.CompletedAt);

        todo.DeleteList(other, moveTo: null);
        var trashed = todo.GetTasks().Single(t => t.Title == "Commander du papier");
        Assert.Equal((null, true), (trashed.ListId, trashed.DeletedAt is not null));
        todo.Restore(trashed.Id);
        Assert.Null(todo.GetTask(trashed.Id)!.DeletedAt);
        Assert.Equal([clients], todo.GetLists().Select(l => l.Id));
    }
}
