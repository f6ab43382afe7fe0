using System;
using Xunit;

namespace CyveBex.Tests
{
	public class ServeTests : ServerTest
	{
		[Fact]
		public void ServesParticipantsOnLoopbackUntilStopped()
		{
			StartPresentation();
			using (var participant = new Participant(Port)) {
				Assert.Equal("Quiz", (string)participant.Ready()["presentationTitle"]);

				Server.Stop();

				Assert.Equal("closed", (string)participant.Next()["event"]);
				Assert.ThrowsAny<Exception>(() => new Participant(Port));
			}
		}
	}
}
