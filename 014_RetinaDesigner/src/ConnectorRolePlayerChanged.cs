namespace Retina.Designer
{
	using System;
	using System.Windows.Forms;
	using Microsoft.VisualStudio.Modeling.Diagrams;
	using Microsoft.VisualStudio.Modeling;
	using Microsoft.VisualStudio.Modeling.Design;
	using System.Collections.ObjectModel;
	/// <summary>
	/// Keeps connectors of the three relation types attached to the shapes of the link's current
	/// role players.
	/// </summary>
	[RuleOn(typeof(OneToOneRelation), Priority = 300100, FireTime = TimeToFire.TopLevelCommit, InitiallyDisabled = true)] // AddAddRule
	[RuleOn(typeof(ManyToOneRelation), Priority = 300100, FireTime = TimeToFire.TopLevelCommit, InitiallyDisabled = true)] // AddAddRule
	[RuleOn(typeof(ManyToManyRelation), Priority = 300100, FireTime = TimeToFire.TopLevelCommit, InitiallyDisabled = true)] // AddAddRule
	internal sealed class ConnectorRolePlayerChanged : RolePlayerChangeRule
	{
		/// <summary>
		/// RolePlayerChanged event handler
		/// </summary>
		/// <param name="e"></param>
		public override void RolePlayerChanged(RolePlayerChangedEventArgs e)
		{
			if (e == null)
			{
				throw new ArgumentNullException("e");
			}

			ReadOnlyCollection<PresentationViewsSubject> presentationViewsSubjects =
				PresentationViewsSubject.GetLinksToPresentation(e.ElementLink);
			foreach (PresentationViewsSubject presentationViewsSubject in presentationViewsSubjects)
			{
				BinaryLinkShape link = presentationViewsSubject.Presentation as BinaryLinkShape;
				if (link != null)
				{
					// Only connectors drawn on a RetinaMapping diagram are updated. Connectors on
					// other diagram types are left alone.
					RetinaMapping d = link.Diagram as RetinaMapping;
					if (d != null)
					{
						// The link points to the right diagram type, but we don't know whether this was caused by a deletion or a new connection. Check if NewRolePlayer is null.
						if (e.NewRolePlayer != null)
						{
							// In this case, this method was called because the link has been connected to a new role player.
							// Get the shapes we want to connector to connect to...
							NodeShape newFromShape, newToShape;
							// The diagram picks the shapes. If either end has no shape, the
							// connector is deleted instead of being left attached to a stale
							// shape.
							d.GetSourceAndTargetForConnector(link, out newFromShape, out newToShape);

							if (newFromShape != null && newToShape != null)
							{
								//...and set the connection
								if (!object.Equals(newFromShape, link.FromShape))
								{
									link.FromShape = newFromShape;
								}
								if (!object.Equals(link.ToShape, newToShape))
								{
									link.ToShape = newToShape;
								}
							}
							else
							{
								link.Delete();
							}
						}
						else
						{
							// In this case, this method was called because the link was disconnected from a shape, so delete the presentation element.
							link.Delete();
						}
					}
				}
			}
		}
	}
}
